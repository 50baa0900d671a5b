/*
 * Adds three kinds of upgrade pieces for a mining post and turns each placed piece into a per-kind
 * effect flag on that post's ZDO. A piece's owner binds it to the nearest post within Reach,
 * storing its own GUID, the post's identifier and the post's position. The post's owner then runs
 * RefreshPost for each kind: it picks one bound piece by identity, sets the post's effect flag and
 * rejects surplus pieces. WorkerSlots, RadiusLimit and Warded read those flags. Destroyed
 * identities are tracked in memory and, on the server, in persistent tombstone ZDOs. A Harmony
 * prefix on Player.TryPlacePiece refuses placement with no post in reach or an existing piece of
 * that kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Fenvelor.Farming;

namespace Fenvelor.Mining;

// Post upgrade modules. A piece stores its unguessable post identifier and shrine
// anchor in its own tiny ZDO, then uses fixed-count census lookups. Broken pieces
// write a save-backed tombstone, so reject/destroy spikes cannot remove the effect.
internal sealed class MiningAttachment : MonoBehaviour, Hoverable {
  /// <summary>
  /// BindingKey holds the bound post's identifier, IdentityKey a per-piece GUID in "N" format, and
  /// AnchorKey the post position captured at bind time.
  /// </summary>
  internal const string BindingKey = "fenvelor.mining.attachment.post.v1";
  internal const string IdentityKey = "fenvelor.mining.attachment.identity.v1";
  internal const string AnchorKey = "fenvelor.mining.attachment.anchor.v1";
  internal const string DestroyedKey = "fenvelor.mining.attachment.destroyed";
  /// <summary>
  /// Kind values index Prefabs, Names, Benefits and Costs; Kinds is their shared length.
  /// </summary>
  internal const int Lodge = 0, Beacon = 1, Ward = 2, Kinds = 3;
  internal const float Reach = 5f;
  internal static readonly string[] Prefabs = {
    "Fenvelor_MiningLodge", "Fenvelor_MiningBeacon", "Fenvelor_MiningWard"
  };
  /// <summary>
  /// The numbers in Benefits repeat the constants used by WorkerSlots and RadiusLimit, so changing
  /// one means changing the other.
  /// </summary>
  internal static readonly string[] Names = { "Orebringer lodge", "Orebringer beacon", "Orebringer ward" };
  internal static readonly string[] Benefits = {
    "Room for " + 20 + " Orebringers instead of " + 8,
    "The radius can be set up to " + 1000f.ToString("0") + " m instead of " + 250f.ToString("0") + " m",
    "Monsters ignore the Orebringers and can't hurt them, so they work a crypt as soon as its gate is open"
  };
  internal static readonly (string, int)[][] Costs = {
    new[] { ("Stone", 20), ("BlackMetal", 8), ("LoxPelt", 2) },
    new[] { ("Stone", 20), ("Silver", 6), ("Crystal", 5) },
    new[] { ("Stone", 15), ("Iron", 8), ("WitheredBone", 5) }
  };
  /// <summary>
  /// Filled in Awake and emptied in OnDestroy, so it holds only live instances.
  /// </summary>
  internal static readonly List<MiningAttachment> Loaded = new();
  /// <summary>
  /// Piece identities seen destroyed since the current ZDOMan was observed.
  /// </summary>
  private static readonly HashSet<string> Destroyed = new();
  private static Harmony patches;
  private static ZDOMan world;

  /// <summary>
  /// Both keys are written on the post's ZDO, one pair per kind.
  /// </summary>
  internal static string EffectKey(int kind) => "fenvelor.mining.attachment.active." + kind;
  internal static string ChosenKey(int kind) => "fenvelor.mining.attachment.id." + kind;

  internal static bool Active(ZDO post, int kind) => post != null && post.GetBool(EffectKey(kind), false);
  internal static int WorkerSlots(ZDO post)
    => Active(post, Lodge) ? 20 : 8;
  internal static float RadiusLimit(ZDO post)
    => Active(post, MiningAttachment.Beacon) ? 1000f : 250f;
  internal static bool Warded(ZDO post) => Active(post, Ward);
  /// <summary>
  /// Living workers are ordered by SummonedAt, then Slot, and those past the slot count are
  /// retiring; with 8 slots and 10 living workers, the two summoned last retire.
  /// </summary>
  internal static bool Retiring(ZDO post, MiningState worker) {
    if (post == null || worker == null || !worker.Living) return false;
    return MiningRecord.Slots(post).Select(MiningRecord.Peek).Where(s => s != null && s.Living)
      .OrderBy(s => s.SummonedAt).ThenBy(s => s.Slot).Skip(WorkerSlots(post))
      .Any(s => s.Worker == worker.Worker);
  }

  [SerializeField] internal int Kind;
  private ZNetView view;

  private void Awake() { view = GetComponent<ZNetView>(); Loaded.Add(this); }
  /// <summary>
  /// Bind runs after 0.2 s and then every 2 s, so an unbound piece keeps retrying until a post
  /// loads nearby.
  /// </summary>
  private void Start() { ObserveWorld(); InvokeRepeating(nameof(Bind), 0.2f, 2f); }
  private void OnDestroy() { CancelInvoke(); Loaded.Remove(this); }

  /// <summary>
  /// Only the ZDO owner of a non-ghost piece binds or rejects.
  /// </summary>
  private void Bind() {
    ZNetView view = this.view;
    if (!view || !view.IsValid() || !view.IsOwner() || view.m_ghost) return;
    ZDO zdo = view.GetZDO();
    if (zdo.GetString(BindingKey, null) != null) {
      // The post is looked up at the saved anchor within 2 units, by identifier; an unparsable
      // binding searches with Guid.Empty.
      ZDO direct = FarmStorage.Find(zdo.GetVec3(AnchorKey, transform.position), 2f,
        "fenvelor.mining.post.v1", Guid.TryParse(zdo.GetString(BindingKey, ""), out Guid guid) ? guid : Guid.Empty,
        "Fenvelor_MiningPost".GetStableHashCode());
      // Identity uniqueness is a server save invariant, but a new or lagging client
      // can temporarily discover two pieces. After the chosen ZDO is known, this
      // census repairs the loser before its benefit can be saved.
      if (direct != null && direct.GetString(ChosenKey(Kind), "") is string chosen && chosen.Length > 0) {
        // This piece is the post's chosen one, so nothing to do.
        if (chosen == zdo.GetString(IdentityKey, "")) return;
        List<ZDO> matches = new List<ZDO>();
        const int limit = 5;
        int hash = Prefabs[Kind].GetStableHashCode();
        FarmCensusStatus status = FarmCensus.CollectPrefab(direct.GetPosition(), limit, hash, matches);
        // The loser is destroyed only once the chosen piece itself is confirmed in a fully loaded
        // census; otherwise it survives and Bind retries later.
        if (status == FarmCensusStatus.Loaded &&
            matches.Any(z => z != null && z.IsValid() && z.GetString(IdentityKey, "") == chosen)) {
          Reject();
          return;
        }
      }
      return;
    }
    Piece piece = GetComponent<Piece>();
    // A creator of zero skips binding, so only player-built pieces bind.
    if (!piece || piece.GetCreator() == 0) return;
    MiningPost post = Nearest(transform.position);
    // Having no post in reach, or a second piece of this kind already bound, destroys the new
    // piece.
    if (!post || Duplicate(post, Kind, zdo.m_uid)) { Reject(); return; }
    zdo.Set(IdentityKey, Guid.NewGuid().ToString("N"));
    zdo.Set(BindingKey, post.View.GetZDO().GetString("fenvelor.mining.post.v1", ""));
    zdo.Set(AnchorKey, post.transform.position);
  }

  private void Reject() { WearNTear wnt = GetComponent<WearNTear>(); if (wnt) wnt.Destroy(null); }

  /// <summary>
  /// Returns null when the piece is unbound or a ghost, or when its post is not in
  /// MiningPost.Loaded.
  /// </summary>
  internal MiningPost BoundPost() {
    ZNetView view = this.view;
    if (!view || !view.IsValid() || view.m_ghost) return null;
    string binding = view.GetZDO().GetString(BindingKey, "");
    if (binding.Length == 0) return null;
    return MiningPost.Loaded.FirstOrDefault(p => p && p.View && p.View.IsValid() &&
      p.View.GetZDO().GetString("fenvelor.mining.post.v1", "") == binding);
  }

  /// <summary>
  /// Collects bound pieces plus the placement ghost if it would bind to this post, dropping repeats
  /// and keeping at most four.
  /// </summary>
  internal static Transform[] VisualTargets(MiningPost post, MiningAttachment ghost) {
    List<Transform> targets = Loaded.Where(a => a && a.isActiveAndEnabled && a.BoundPost() == post)
      .Select(a => a.transform).ToList();
    if (ghost && ghost.gameObject.activeInHierarchy && Nearest(ghost.transform.position) == post)
      targets.Add(ghost.transform);
    return targets.Distinct().Take(4).ToArray();
  }

  /// <summary>
  /// Accepts posts at squared distance up to 25 and prefers the nearest; on an exact tie the
  /// smaller Guid wins, so every client picks the same post.
  /// </summary>
  internal static MiningPost Nearest(Vector3 position) {
    MiningPost best = null; float bestDistance = Reach * Reach; Guid bestId = Guid.Empty;
    foreach (MiningPost post in MiningPost.Loaded) {
      if (!post || !post.View || !post.View.IsValid() || post.View.m_ghost) continue;
      if (!FarmStorage.Identity(post.View.GetZDO(), "fenvelor.mining.post.v1", out Guid id)) continue;
      float d = (post.transform.position - position).sqrMagnitude;
      if (d > bestDistance || (d == bestDistance && best && id.CompareTo(bestId) >= 0)) continue;
      bestDistance = d; best = post; bestId = id;
    }
    return best;
  }

  /// <summary>
  /// Reports a duplicate whenever the census is not fully loaded, blocking rather than risking two
  /// effects; except skips the caller's own ZDO, and ZDOID.None skips nothing.
  /// </summary>
  internal static bool Duplicate(MiningPost post, int kind, ZDOID except) {
    string identity = post.View.GetZDO().GetString("fenvelor.mining.post.v1", "");
    // Fixed-time: a saturated client may have only the five loaded pieces and
    // still must conservatively reserve its one effect during loading.
    List<ZDO> matches = new List<ZDO>();
    if (FarmCensus.CollectPrefab(post.transform.position, Reach, Prefabs[kind].GetStableHashCode(), matches)
        != FarmCensusStatus.Loaded) return true;
    return matches.Any(z => z != null && z.IsValid() && z.m_uid != except &&
      z.GetString(BindingKey, "") == identity);
  }

  // Singleton selection belongs to the saved post.  The ZDO search is bounded by
  // the fixed 5 m shrine footprint, so loaded-list differences cannot disagree.
  internal static void RefreshPost(ZDO post) {
    // Runs only on the owner of a mining post ZDO that has an identifier.
    if (post == null || post.GetOwner() != ZNet.GetUID() ||
        post.GetPrefab() != "Fenvelor_MiningPost".GetStableHashCode()) return;
    string identity = post.GetString("fenvelor.mining.post.v1", ""); if (identity.Length == 0) return;
    List<ZDO> matches = new List<ZDO>();
    for (int kind = 0; kind < Prefabs.Length; kind++) {
      FarmCensusStatus status = FarmCensus.CollectPrefab(post.GetPosition(), Reach,
        Prefabs[kind].GetStableHashCode(), matches);
      // An incomplete census leaves this kind's flag and choice untouched.
      if (status != FarmCensusStatus.Loaded) continue;
      ZDO[] candidates = matches.Where(z => z != null && z.IsValid() &&
        z.GetString(BindingKey, "") == identity).OrderBy(z => z.GetString(IdentityKey, ""), StringComparer.Ordinal).ToArray();
      string saved = post.GetString(ChosenKey(kind), "");
      bool active = post.GetBool(EffectKey(kind), false);
      if (candidates.Length != 0) {
        // An existing saved choice is kept if still present; otherwise the lowest identity in
        // ordinal order wins.
        ZDO chosen = candidates.FirstOrDefault(z => z.GetString(IdentityKey, "") == saved) ?? candidates[0];
        string id = chosen.GetString(IdentityKey, "");
        if (id != saved) post.Set(ChosenKey(kind), id);
        if (!active) post.Set(EffectKey(kind), true);
        foreach (ZDO zdo in candidates.Where(z => z != chosen)) {
          MiningAttachment attachment = FarmRecoveryRecord.Instance<MiningAttachment>(zdo);
          // Surplus pieces are rejected here only when they are loaded and owned locally; other
          // owners reject theirs in Bind.
          if (attachment && zdo.GetOwner() == ZNet.GetUID()) attachment.Reject();
        }
        continue;
      }
      // With no candidate, the flag is cleared only when the saved piece is known destroyed or
      // none was saved, so an unloaded piece keeps its effect.
      if (!active) continue;
      if (saved.Length == 0 || Destroyed.Contains(saved) || HasTombstone(post, saved))
        post.Set(EffectKey(kind), false);
    }
  }

  internal static void ObserveWorld() {
    // Re-subscribes only when ZDOMan.instance changes, clearing identities from the previous
    // world.
    if (world == ZDOMan.instance) return;
    if (world != null) world.m_onZDODestroyed -= DestroyedObject;
    world = ZDOMan.instance; Destroyed.Clear();
    if (world != null) world.m_onZDODestroyed += DestroyedObject;
  }
  private static void DestroyedObject(ZDO zdo) {
    string id = zdo.GetString(IdentityKey, ""); if (id.Length == 0) return;
    Destroyed.Add(id);
    // Only the server writes the tombstone, placing it at the piece's anchor (the post position)
    // with the destroyed identity and its binding, and marks it persistent so it is saved.
    if (ZNet.instance && ZNet.instance.IsServer()) {
      ZDO tombstone = ZDOMan.instance.CreateNewZDO(zdo.GetVec3(AnchorKey, zdo.GetPosition()),
        "Fenvelor_FarmHarvestAllowance".GetStableHashCode());
      tombstone.SetPrefab("Fenvelor_FarmHarvestAllowance".GetStableHashCode());
      tombstone.Persistent = true; tombstone.Set(DestroyedKey, id);
      tombstone.Set(BindingKey, zdo.GetString(BindingKey, ""));
    }
  }
  /// <summary>
  /// Looks within 2 units of the post, where anchored tombstones lie, and matches identity and post
  /// identifier; an incomplete census returns false, which keeps the flag.
  /// </summary>
  private static bool HasTombstone(ZDO post, string identity) {
    List<ZDO> records = new List<ZDO>();
    int hash = "Fenvelor_FarmHarvestAllowance".GetStableHashCode();
    return FarmCensus.CollectPrefab(post.GetPosition(), 2f, hash, records) == FarmCensusStatus.Loaded &&
      records.Any(r => r != null && r.IsValid() && r.GetString(DestroyedKey, "") == identity &&
        r.GetString(BindingKey, "") == post.GetString("fenvelor.mining.post.v1", ""));
  }

  /// <summary>
  /// Lists every kind with its connection state, separated by blank lines.
  /// </summary>
  internal static string Describe(ZDO post) => string.Join("\n\n", Enumerable.Range(0, Kinds)
    .Select(i => Names[i] + " — " + (Active(post, i) ? "Connected" : "Not connected")));
  public string GetHoverName() => Names[Kind];
  public float GetHoverOffset() => 0f;
  /// <summary>
  /// The "Not connected" hint appears only while the piece has no binding.
  /// </summary>
  public string GetHoverText() => Names[Kind] + "\n" + Benefits[Kind] +
    (view && view.IsValid() && view.GetZDO().GetString(BindingKey, "").Length > 0 ? ""
      : "\nNot connected — build it within " + Reach.ToString("0") + " m of an Orebringer shrine");

  internal static void StartPatches() {
    // StopPatches runs first, so calling this twice leaves a single prefix.
    StopPatches(); patches = new Harmony("com.modmaker.fenvelor.mining.attachments");
    patches.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece"),
      prefix: new HarmonyMethod(typeof(MiningAttachment), nameof(Place)));
  }
  /// <summary>
  /// Returning true lets TryPlacePiece run; returning false with __result false cancels placement
  /// after telling the player why.
  /// </summary>
  private static bool Place(Player __instance, Piece __0, ref bool __result) {
    MiningAttachment attachment = __0 ? __0.GetComponent<MiningAttachment>() : null;
    if (!attachment) return true;
    GameObject placementGhost = __instance.m_placementGhost;
    MiningPost post = placementGhost ? Nearest(placementGhost.transform.position) : null;
    if (post && !Duplicate(post, attachment.Kind, ZDOID.None)) return true;
    __result = false;
    FarmCommandWand.Say(post ? "This Orebringer shrine already has a " + Names[attachment.Kind].ToLowerInvariant()
      : "Build it within " + Reach.ToString("0") + " m of an Orebringer shrine");
    return false;
  }
  internal static void StopPatches() {
    patches?.UnpatchSelf(); patches = null;
    // Also drops the destroy subscription and known identities, so ObserveWorld must run again to
    // resume tracking.
    if (world != null) world.m_onZDODestroyed -= DestroyedObject;
    world = null; Destroyed.Clear();
  }
}
