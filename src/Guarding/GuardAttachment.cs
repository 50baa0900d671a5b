/*
 * Lets players build four kinds of optional structure beside a Hearthguard shrine, each of which
 * switches on one boost for that shrine. Placement is vetted by a Harmony prefix on piece
 * placement. Each placed structure then binds itself to the nearest shrine by storing that
 * shrine's identity. The shrine's owner periodically runs RefreshPost to pick one structure per
 * kind and set the flags that HealRate, RadiusLimit and WorkerSlots read. Destroyed structures are
 * remembered locally and by persistent tombstone objects, so a boost is dropped only when removal
 * is certain, not merely because the structure is unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Guarding;

/// <summary>Optional structures that each boost one adjacent Hearthguard shrine.</summary>
internal sealed class GuardAttachment : MonoBehaviour, Hoverable
{
    internal const string BindingKey = "fenvelor.guard.attachment.post.v1";
    internal const string IdentityKey = "fenvelor.guard.attachment.identity.v1";
    internal const string AnchorKey = "fenvelor.guard.attachment.anchor.v1";
    internal const string DestroyedKey = "fenvelor.guard.attachment.destroyed";
    /// <summary>
    /// Kind values index Prefabs, Names, Benefits and Costs, which all hold exactly Kinds entries
    /// in this order.
    /// </summary>
    internal const int Brazier = 0, Watchtower = 1, Hall = 2, Totem = 3, Kinds = 4;
    internal const float Reach = 5f;
    internal const float BrazierHeal = 3f;
    internal static readonly string[] Prefabs = {
        "Fenvelor_GuardBrazier", "Fenvelor_GuardWatchtower", "Fenvelor_GuardHall",
        "Fenvelor_GuardTotem"
    };
    internal static readonly string[] Names = {
        "Hearthguard brazier", "Hearthguard watchtower", "Hearthguard hall", "Hearthguard war drum"
    };
    internal static readonly string[] Benefits = {
        "The Hearthguards heal " + BrazierHeal.ToString("0")
            + "x faster, at the shrine and in the field: a fallen one is back in about "
            + Mathf.RoundToInt(30f) + " s instead of "
            + Mathf.RoundToInt(90f),
        "The radius can be set up to " + 200f.ToString("0") + " m instead of "
            + 50f.ToString("0") + " m",
        "Room for " + 8 + " Hearthguards instead of "
            + 4,
        "Creatures from the shrine's spawners come with 1 star, some with 2 (more often in smaller groups): tougher, with double the loot, or four times for 2 stars"
    };
    internal static readonly (string, int)[][] Costs =
    {
        new[] { ("Stone", 10), ("Bronze", 4), ("SurtlingCore", 2) },
        new[] { ("Wood", 90), ("Iron", 30), ("Silver", 15) },
        new[] { ("FineWood", 75), ("BlackMetal", 32), ("LinenThread", 35) },
        new[] { ("GoblinTotem", 5), ("FineWood", 60), ("BlackMetal", 25) }
    };
    /// <summary>
    /// Every awake instance in the scene; used by VisualTargets.
    /// </summary>
    internal static readonly List<GuardAttachment> Loaded = new();
    internal static string EffectKey(int kind) { return "fenvelor.guard.attachment.active." + kind; }
    internal static string ChosenKey(int kind) { return "fenvelor.guard.attachment.id." + kind; }
    static Harmony patches;
    static ZDOMan world;
    /// <summary>
    /// Identities of structures whose network objects were destroyed since the current ZDOMan was
    /// observed.
    /// </summary>
    static readonly HashSet<string> Destroyed = new();
    [SerializeField] internal int Kind;
    ZNetView view;

    internal static bool Active(ZDO post, int kind) { return post != null && post.GetBool(EffectKey(kind)); }
    internal static float HealRate(ZDO post)
    {
        return Active(post, Brazier) ? BrazierHeal : 1f;
    }
    internal static float RadiusLimit(ZDO post) { return Active(post, Watchtower) ? 200f : 50f; }
    internal static int WorkerSlots(ZDO post) { return Active(post, Hall) ? 8 : 4; }
    /// <summary>
    /// Living workers are ranked oldest-summoned first, with slot breaking ties, and those ranked
    /// past the slot limit are retiring. For example, with six living and no hall (limit 4), the
    /// two most recently summoned return true.
    /// </summary>
    internal static bool Retiring(ZDO post, GuardState worker)
    {
        if (post == null || worker == null || !worker.Living) return false;
        return GuardRecord.Slots(post).Select(GuardRecord.Peek).Where(s => s != null && s.Living).OrderBy(s => s.SummonedAt).ThenBy(s => s.Slot).Skip(WorkerSlots(post)).Any(s => s.Worker == worker.Worker);
    }
    void Awake() { view = GetComponent<ZNetView>(); Loaded.Add(this); }
    /// <summary>
    /// Binding is retried every 2 s because the shrine and the area census may not be ready on the
    /// first attempt.
    /// </summary>
    void Start() { ObserveWorld(); InvokeRepeating(nameof(Bind), 0.2f, 2f); }
    void OnDestroy() { CancelInvoke(); Loaded.Remove(this); }
    void Bind()
    {
        // Only the owner of a real, non-ghost object writes the binding, so that peers do not race
        // on the same keys.
        if (!view || !view.IsValid() || !view.IsOwner() || view.m_ghost) return;
        var bound = view.GetZDO();
        if (bound.GetString(BindingKey, null) != null)
        {
            // An already-bound structure re-finds its shrine through the saved anchor and
            // identity. It removes itself only if the shrine has chosen a different structure of
            // this kind and that one is actually found within 5 m. An unready census, or a missing
            // chosen structure, leaves it standing.
            Guid identity = Guid.TryParse(bound.GetString(BindingKey), out var parsed) ? parsed : Guid.Empty;
            var anchor = bound.GetVec3(AnchorKey, transform.position);
            var post = FarmStorage.Find(anchor, 2f, "fenvelor.guard.post.v1", identity, "Fenvelor_GuardPost".GetStableHashCode());
            if (post != null)
            {
                var chosen = post.GetString(ChosenKey(Kind));
                if (chosen.Length > 0 && chosen != bound.GetString(IdentityKey))
                {
                    var found = new List<ZDO>();
                    if (FarmCensus.CollectPrefab(post.GetPosition(), 5f,
                            Prefabs[Kind].GetStableHashCode(), found) == FarmCensus.State.Ready
                        && found.Any(z => z != null && z.IsValid()
                            && z.GetString(IdentityKey) == chosen)) Reject();
                }
            }
            return;
        }
        var wear = GetComponent<Piece>();
        // A zero creator means the piece was not placed by a player, and such pieces are never
        // bound.
        if (!wear || wear.GetCreator() == 0L) return;
        var candidate = Nearest(transform.position);
        // Duplicate reports true when the census is not Ready, so an unbound structure is also
        // destroyed in that case rather than risk two of a kind.
        if (!candidate || Duplicate(candidate, Kind, bound.m_uid)) { Reject(); return; }
        bound.Set(IdentityKey, Guid.NewGuid().ToString("N"));
        bound.Set(BindingKey, candidate.View.GetZDO().GetString("fenvelor.guard.post.v1"));
        // The anchor is the shrine's position, so later lookups and tombstones sit at the shrine
        // even if this structure lies up to Reach away.
        bound.Set(AnchorKey, candidate.transform.position);
    }
    void Reject()
    {
        var wear = GetComponent<WearNTear>();
        if (wear) wear.Destroy(null, false);
    }
    internal GuardPost BoundPost()
    {
        if (!view || !view.IsValid() || view.m_ghost) return null;
        var binding = view.GetZDO().GetString(BindingKey);
        if (binding.Length == 0) return null;
        return GuardPost.Loaded.FirstOrDefault(p => p && p.View && p.View.IsValid()
            && p.View.GetZDO().GetString("fenvelor.guard.post.v1") == binding);
    }
    internal static Transform[] VisualTargets(GuardPost post, GuardAttachment ghost)
    {
        // Includes the placement ghost when its nearest shrine is this one, then caps the result
        // at five distinct transforms.
        var result = Loaded.Where(a => a && a.isActiveAndEnabled && a.BoundPost() == post)
            .Select(a => a.transform).ToList();
        if (ghost && ghost.gameObject.activeInHierarchy && Nearest(ghost.transform.position) == post)
            result.Add(ghost.transform);
        return result.Distinct().Take(5).ToArray();
    }
    internal static GuardPost Nearest(Vector3 position)
    {
        GuardPost result = null;
        // Starting at Reach squared limits the search to shrines within 5 m, measured with squared
        // distances.
        float best = Reach * Reach;
        Guid tie = Guid.Empty;
        foreach (var post in GuardPost.Loaded)
        {
            if (!post || !post.View || !post.View.IsValid() || post.View.m_ghost
                || !FarmStorage.Identity(post.View.GetZDO(), "fenvelor.guard.post.v1", out var identity)) continue;
            var distance = (post.transform.position - position).sqrMagnitude;
            // At equal distance the shrine with the smaller identity wins, so every client picks
            // the same one.
            if (distance > best || (distance == best && result && identity.CompareTo(tie) >= 0))
                continue;
            best = distance; result = post; tie = identity;
        }
        return result;
    }
    internal static bool Duplicate(GuardPost post, int kind, ZDOID except)
    {
        var identity = post.View.GetZDO().GetString("fenvelor.guard.post.v1");
        var found = new List<ZDO>();
        if (FarmCensus.CollectPrefab(post.transform.position, Reach,
                Prefabs[kind].GetStableHashCode(), found) != FarmCensus.State.Ready) return true;
        return found.Any(z => z != null && z.IsValid() && z.m_uid != except
            && z.GetString(BindingKey) == identity);
    }
    internal static void RefreshPost(ZDO post)
    {
        // Only the shrine's owner changes its flags.
        if (post == null || post.GetOwner() != ZNet.GetUID() || post.GetPrefab() != "Fenvelor_GuardPost".GetStableHashCode()) return;
        var identity = post.GetString("fenvelor.guard.post.v1");
        if (identity.Length == 0) return;
        var found = new List<ZDO>();
        for (int kind = 0; kind < Kinds; kind++)
        {
            // A kind whose census is not Ready is skipped this round, and its flags stay as they
            // were.
            if (FarmCensus.CollectPrefab(post.GetPosition(), Reach,
                    Prefabs[kind].GetStableHashCode(), found) != FarmCensus.State.Ready) continue;
            // Ordinal order of structure identities gives every peer the same fallback choice.
            var ordered = found.Where(z => z != null && z.IsValid()
                && z.GetString(BindingKey) == identity).OrderBy(z => z.GetString(IdentityKey),
                    StringComparer.Ordinal).ToArray();
            var saved = post.GetString(ChosenKey(kind));
            bool was = post.GetBool(EffectKey(kind));
            if (ordered.Length > 0)
            {
                // The saved choice is kept while it still exists, so a newly built duplicate
                // cannot take over. Other structures of the kind are destroyed only where this
                // peer owns them.
                var chosen = ordered.FirstOrDefault(z => z.GetString(IdentityKey) == saved) ?? ordered[0];
                var chosenIdentity = chosen.GetString(IdentityKey);
                if (chosenIdentity != saved) post.Set(ChosenKey(kind), chosenIdentity);
                if (!was) post.Set(EffectKey(kind), true);
                foreach (var extra in ordered.Where(z => z != chosen))
                {
                    var duplicate = FarmRecoveryRecord.Instance<GuardAttachment>(extra);
                    if (duplicate && extra.GetOwner() == ZNet.GetUID()) duplicate.Reject();
                }
            }
            else if (was)
            {
                // With no structure in view, the boost stays on unless its removal is proven by an
                // empty choice, a local destroy record or a tombstone, because unloaded objects
                // also vanish from the census.
                if (saved.Length == 0 || Destroyed.Contains(saved) || HasTombstone(post, saved))
                    post.Set(EffectKey(kind), false);
            }
        }
    }
    internal static void ObserveWorld()
    {
        // Subscribes once per ZDOMan instance. A new world drops the old handler and the
        // remembered identities.
        if (world == ZDOMan.instance) return;
        if (world != null) world.m_onZDODestroyed -= DestroyedObject;
        world = ZDOMan.instance; Destroyed.Clear();
        if (world != null) world.m_onZDODestroyed += DestroyedObject;
    }
    static void DestroyedObject(ZDO zdo)
    {
        var identity = zdo.GetString(IdentityKey);
        if (identity.Length == 0) return;
        Destroyed.Add(identity);
        // Only the server writes the persistent tombstone, carrying identity and binding, that
        // HasTombstone looks for within 2 m of the shrine.
        if (ZNet.instance && ZNet.instance.IsServer())
        {
            var anchor = zdo.GetVec3(AnchorKey, zdo.GetPosition());
            var tombstone = ZDOMan.instance.CreateNewZDO(anchor, "Fenvelor_FarmHarvestAllowance".GetStableHashCode());
            tombstone.SetPrefab("Fenvelor_FarmHarvestAllowance".GetStableHashCode());
            tombstone.Persistent = true;
            tombstone.Set(DestroyedKey, identity);
            tombstone.Set(BindingKey, zdo.GetString(BindingKey));
        }
    }
    static bool HasTombstone(ZDO post, string identity)
    {
        var found = new List<ZDO>();
        return FarmCensus.CollectPrefab(post.GetPosition(), 2f,
                "Fenvelor_FarmHarvestAllowance".GetStableHashCode(), found) == FarmCensus.State.Ready
            && found.Any(r => r != null && r.IsValid() && r.GetString(DestroyedKey) == identity
                && r.GetString(BindingKey) == post.GetString("fenvelor.guard.post.v1"));
    }
    public string GetHoverName() { return Names[Kind]; }
    public float GetHoverOffset() { return 0f; }
    public string GetHoverText()
    {
        // An empty binding means the structure has not yet attached to a shrine.
        return Names[Kind] + "\n" + Benefits[Kind] + (view && view.IsValid() && view.GetZDO().GetString(BindingKey).Length > 0
            ? "" : "\nNot connected — build it within " + Reach.ToString("0") + " m of a Hearthguard shrine");
    }
    internal static void StartPatches()
    {
        // Undoing earlier patches first keeps a repeated start from patching twice.
        StopPatches();
        patches = new Harmony("com.calnotro.fenvelor.guard.attachments");
        patches.Patch(AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)),
            prefix: new HarmonyMethod(typeof(GuardAttachment), nameof(Place)));
    }
    /// <summary>
    /// Harmony prefix: returning true lets the original placement run. Returning false with
    /// __result false blocks it and tells the player why. ZDOID.None excludes no existing structure
    /// from the duplicate check.
    /// </summary>
    static bool Place(Player __instance, Piece __0, ref bool __result)
    {
        var attachment = __0 ? __0.GetComponent<GuardAttachment>() : null;
        if (!attachment) return true;
        var ghost = __instance.m_placementGhost;
        var post = ghost ? Nearest(ghost.transform.position) : null;
        if (post && !Duplicate(post, attachment.Kind, ZDOID.None)) return true;
        __result = false;
        FarmCommandWand.Say(post ? "This Hearthguard shrine already has a "
            + Names[attachment.Kind].ToLowerInvariant()
            : "Build it within " + Reach.ToString("0") + " m of a Hearthguard shrine");
        return false;
    }
    internal static void StopPatches()
    {
        patches?.UnpatchSelf(); patches = null;
        // Also detaches from world events so no handler outlives the patches.
        if (world != null) world.m_onZDODestroyed -= DestroyedObject;
        world = null; Destroyed.Clear();
    }
}
