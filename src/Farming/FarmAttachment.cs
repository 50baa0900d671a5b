/*
 * Binds placed attachment pieces to the nearest farm post and keeps at most one active attachment
 * of each kind per post. A Harmony prefix blocks placement unless a post is within 5 m and has no
 * attachment of that kind. Once placed, Bind stamps the piece with its own identity, its post's
 * identity and the post's position. RefreshPost, run by a post's owner, picks one bound attachment
 * per kind, records it on the post, sets the effect flag that Active reads and destroys extras.
 * Destroyed attachments are remembered in memory and, on the server, as persistent marker objects,
 * so a flag is cleared only with evidence that its attachment is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Farming;

/// Distinct player-owned attachment kinds, always bound by stored identities.
internal sealed class FarmAttachment : MonoBehaviour, Hoverable
{
    /// <summary>
    /// Prefabs, Names and Benefits are all indexed by Kind, so the three arrays must keep the same
    /// order.
    /// </summary>
    internal static readonly string[] Prefabs = { "Fenvelor_HarvestRune", "Fenvelor_WindChime", "Fenvelor_CompanionRune" };
    internal static readonly string[] Names = { "Herdwarden tether", "Herdwarden chime", "Herdwarden fold" };
    internal static readonly string[] Benefits = { "Taming is 3x faster than normal", "Breeding, pregnancy and growth are 3x faster than normal", "A second Herdwarden joins on its own" };
    /// <summary>
    /// Every awake attachment in this process; OnDestroy removes each entry.
    /// </summary>
    internal static readonly List<FarmAttachment> Loaded = new();
    internal const string BindingKey = "fenvelor.farm.attachment.post.v1";
    internal const string IdentityKey = "fenvelor.farm.attachment.identity.v1";
    internal const string AnchorKey = "fenvelor.farm.attachment.anchor.v1";
    private static Harmony patches;
    private static ZDOMan world;
    /// <summary>
    /// Identities of attachments destroyed since the current ZDOMan was observed.
    /// </summary>
    private static readonly HashSet<string> Destroyed = new();
    private ZNetView view;
    [SerializeField] internal int Kind;
    /// <summary>
    /// Kind 2 uses its own key; other kinds share a prefix with the kind number appended.
    /// </summary>
    internal static string EffectKey(int kind) => kind == 2 ? "fenvelor.farm.companion.active" : "fenvelor.farm.attachment.active." + kind;
    internal static bool Active(ZDO post, int kind) => post != null && post.GetBool(EffectKey(kind));

    private void Awake() { view = GetComponent<ZNetView>(); Loaded.Add(this); }

    private void Start()
    {
        // Bind repeats every 2 seconds, so an unowned piece binds once ownership arrives and a
        // bound one keeps checking that it is still the post's chosen attachment.
        InvokeRepeating(nameof(Bind), 0.2f, 2f);
    }

    private void Bind()
    {
        if (!view || !view.IsValid() || !view.IsOwner() || view.m_ghost) return;
        if (view.GetZDO().GetString(BindingKey, null) != null)
        {
            // Finds the bound post by identity within 2 m of the stored anchor; a binding that
            // doesn't parse searches with Guid.Empty.
            ZDO owner = FarmStorage.Find(view.GetZDO().GetVec3(AnchorKey, transform.position), 2f, "fenvelor.identity.v1", Guid.TryParse(view.GetZDO().GetString(BindingKey), out Guid id) ? id : Guid.Empty, StringExtensionMethods.GetStableHashCode("Fenvelor_FarmPost"));
            if (owner != null)
            {
                string chosen = owner.GetString("fenvelor.farm.attachment.id." + Kind);
                // An empty choice means RefreshPost hasn't chosen yet, so the piece is kept.
                if (chosen.Length > 0 && chosen != view.GetZDO().GetString(IdentityKey))
                {
                    List<ZDO> located = new();
                    // The piece removes itself only when the census is complete and the chosen
                    // attachment really exists, so an unloaded or vanished choice can't remove it.
                    if (FarmCensus.CollectPrefab(owner.GetPosition(), 5f, StringExtensionMethods.GetStableHashCode(Prefabs[Kind]), located) == FarmCensus.State.Ready && located.Any(z => z != null && z.IsValid() && z.GetString(IdentityKey) == chosen))
                        Reject();
                }
            }
            return;
        }
        Piece piece = GetComponent<Piece>();
        if (!piece || piece.GetCreator() == 0L) return;  // not actually placed yet
        FarmPost post = Nearest(transform.position);
        // Passing this piece's own id keeps Duplicate from counting the piece itself.
        if (!post || Duplicate(post, Kind, view.GetZDO().m_uid)) { Reject(); return; }
        ZDO target = view.GetZDO(), farm = post.GetComponent<ZNetView>().GetZDO();
        // Each placed piece gets a fresh identity, which gives RefreshPost an order that doesn't
        // depend on scan order.
        target.Set(IdentityKey, Guid.NewGuid().ToString("N"));
        target.Set(BindingKey, farm.GetString("fenvelor.identity.v1"));
        // The anchor records where the post stood; it is used to find the post again and to place
        // the destruction marker.
        target.Set(AnchorKey, post.transform.position);
    }

    private void OnDestroy() => Loaded.Remove(this);

    /// <summary>
    /// Resolves the binding against loaded posts only; returns null when unbound, when this is a
    /// ghost or when the post isn't loaded.
    /// </summary>
    internal FarmPost BoundPost()
    {
        if (!view || !view.IsValid() || view.m_ghost) return null;
        string key = view.GetZDO().GetString(BindingKey);
        if (key.Length == 0) return null;
        return FarmPost.Loaded.FirstOrDefault(p => p && !p.IsPlanting && p.GetComponent<ZNetView>() && p.GetComponent<ZNetView>().IsValid() && p.GetComponent<ZNetView>().GetZDO().GetString("fenvelor.identity.v1") == key);
    }

    /// <summary>
    /// Returns up to four transforms: loaded attachments bound to the post, plus the placement
    /// ghost if this post is the one it would bind to.
    /// </summary>
    internal static Transform[] VisualTargets(FarmPost post, FarmAttachment ghost)
    {
        List<Transform> owned = Loaded.Where(a => a && a.isActiveAndEnabled && a.BoundPost() == post).Select(a => a.transform).ToList();
        if (ghost && ghost.gameObject.activeInHierarchy && Nearest(ghost.transform.position) == post) owned.Add(ghost.transform);
        return owned.Distinct().Take(4).ToArray();
    }

    /// <summary>
    /// Destruction goes through WearNTear; a piece without one stays in place.
    /// </summary>
    private void Reject()
    {
        WearNTear wear = GetComponent<WearNTear>();
        if (wear) wear.Destroy();
    }

    /// <summary>
    /// Nearest post within 5 m (25 squared); equal distances go to the smaller post Guid, and posts
    /// without a stored identity are ignored.
    /// </summary>
    internal static FarmPost Nearest(Vector3 position)
    {
        FarmPost best = null; float bestDistance = 5f * 5f; Guid bestId = Guid.Empty;
        foreach (FarmPost post in FarmPost.Loaded)
        {
            if (!post || post.IsPlanting) continue;
            ZNetView view = post.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || view.m_ghost || !FarmStorage.Identity(view.GetZDO(), "fenvelor.identity.v1", out Guid id)) continue;
            float distance = (post.transform.position - position).sqrMagnitude;
            if (distance > bestDistance || (distance == bestDistance && best && id.CompareTo(bestId) >= 0)) continue;
            bestDistance = distance; best = post; bestId = id;
        }
        return best;
    }

    /// <summary>
    /// True when another attachment of this kind within 5 m is already bound to the post, or when
    /// the census isn't ready.
    /// </summary>
    internal static bool Duplicate(FarmPost post, int kind, ZDOID except)
    {
        ZDO id = post.GetComponent<ZNetView>().GetZDO();
        string identity = id.GetString("fenvelor.identity.v1");
        List<ZDO> located = new();
        if (FarmCensus.CollectPrefab(post.transform.position, 5f, StringExtensionMethods.GetStableHashCode(Prefabs[kind]), located) != FarmCensus.State.Ready)
            return true;  // Unknown persisted inventory is treated as occupied.
        return located.Any(z => z != null && z.IsValid() && z.m_uid != except && z.GetString(BindingKey) == identity);
    }

    internal static void RefreshPost(ZDO post)
    {
        // Only the post's owner edits it, and posts still planting are skipped.
        if (post == null || post.GetOwner() != ZNet.GetUID() || WorkerContext.IsPlanting(post)) return;
        string identity = post.GetString("fenvelor.identity.v1");
        if (identity.Length == 0) return;
        for (int kind = 0; kind <= 2; kind++)
        {
            List<ZDO> owned = new();
            // An incomplete census skips that kind and leaves its stored choice and flag
            // unchanged.
            if (FarmCensus.CollectPrefab(post.GetPosition(), 5f, StringExtensionMethods.GetStableHashCode(Prefabs[kind]), owned) != FarmCensus.State.Ready) continue;
            // Never choose an attachment object by scan order: stable identity decides.
            ZDO[] bound = owned.Where(z => z != null && z.IsValid() && z.GetString(BindingKey) == identity).OrderBy(z => z.GetString(IdentityKey), StringComparer.Ordinal).ToArray();
            string saved = post.GetString("fenvelor.farm.attachment.id." + kind);
            if (bound.Length > 0)
            {
                // Keeps the saved choice while it is still bound and falls back to the lowest
                // identity otherwise; for example, bound "a1" and "c3" with "c3" saved stays on
                // "c3".
                ZDO chosen = bound.FirstOrDefault(z => z.GetString(IdentityKey) == saved) ?? bound[0];
                post.Set("fenvelor.farm.attachment.id." + kind, chosen.GetString(IdentityKey));
                post.Set("fenvelor.farm.attachment.hint." + kind, chosen.m_uid.ToString());
                post.Set(EffectKey(kind), true);
                foreach (ZDO other in bound.Where(z => z != chosen))
                {
                    FarmAttachment extra = FarmRecoveryRecord.Instance<FarmAttachment>(other);
                    // Extras are destroyed here only when loaded and owned locally; others are
                    // left to their own Bind.
                    if (extra && other.GetOwner() == ZNet.GetUID()) extra.Reject();
                }
            }
            else if (saved.Length == 0 || Destroyed.Contains(saved) || HasTombstone(post, saved)) post.Set(EffectKey(kind), false);
        }
    }

    /// <summary>
    /// Subscribes to ZDO destruction once per ZDOMan instance; when the instance changes, the
    /// handler moves and remembered identities are cleared.
    /// </summary>
    internal static void ObserveWorld()
    {
        if (ReferenceEquals(world, ZDOMan.instance)) return;
        if (world != null) world.m_onZDODestroyed -= DestroyedObject;
        world = ZDOMan.instance; Destroyed.Clear();
        if (world != null) world.m_onZDODestroyed += DestroyedObject;
    }

    /// <summary>
    /// Objects without an attachment identity are ignored.
    /// </summary>
    private static void DestroyedObject(ZDO zdo)
    {
        string identity = zdo.GetString(IdentityKey);
        if (identity.Length == 0) return;
        Destroyed.Add(identity);
        // Only the server creates the persistent marker, placed at the attachment's anchor (or its
        // position if there is none) and holding its identity and the post it was bound to.
        if (ZNet.instance && ZNet.instance.IsServer())
        {
            ZDO marker = ZDOMan.instance.CreateNewZDO(zdo.GetVec3(AnchorKey, zdo.GetPosition()), StringExtensionMethods.GetStableHashCode("Fenvelor_FarmHarvestAllowance"));
            marker.SetPrefab(StringExtensionMethods.GetStableHashCode("Fenvelor_FarmHarvestAllowance"));
            marker.Persistent = true;
            marker.Set("fenvelor.farm.attachment.destroyed", identity);
            marker.Set(BindingKey, zdo.GetString(BindingKey));
        }
    }

    /// <summary>
    /// Looks for a marker within 2 m of the post that matches both the attachment identity and this
    /// post's identity.
    /// </summary>
    private static bool HasTombstone(ZDO post, string identity)
    {
        List<ZDO> tombstones = new();
        return FarmCensus.CollectPrefab(post.GetPosition(), 2f, StringExtensionMethods.GetStableHashCode("Fenvelor_FarmHarvestAllowance"), tombstones) == FarmCensus.State.Ready
            && tombstones.Any(r => r != null && r.IsValid() && r.GetString("fenvelor.farm.attachment.destroyed") == identity && r.GetString(BindingKey) == post.GetString("fenvelor.identity.v1"));
    }

    public string GetHoverName() => Names[Kind];
    public float GetHoverOffset() => 0f;
    public string GetHoverText() => $"{Names[Kind]}\n{Benefits[Kind]}" + (view && view.IsValid() && view.GetZDO().GetString(BindingKey).Length > 0 ? "" : "\nNot connected — build it within 5 m of a Herdwarden shrine");

    internal static void StartPatches()
    {
        patches = new Harmony("com.calnotro.fenvelor.farm.attachments");
        patches.Patch(AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)), prefix: new HarmonyMethod(typeof(FarmAttachment), nameof(Place)));
    }

    /// <summary>
    /// Placement prefix: returning true lets the game place the piece normally, while returning
    /// false with __result false cancels it; non-attachment pieces pass straight through.
    /// </summary>
    private static bool Place(Player __instance, Piece __0, ref bool __result)
    {
        FarmAttachment attachment = __0 ? __0.GetComponent<FarmAttachment>() : null;
        if (!attachment) return true;
        GameObject ghost = __instance.m_placementGhost;
        FarmPost post = ghost ? Nearest(ghost.transform.position) : null;
        // ZDOID.None excludes nothing, since the piece being placed has no object yet.
        if (post && !Duplicate(post, attachment.Kind, ZDOID.None)) return true;
        __result = false;
        FarmCommandWand.Say(post ? "This shrine already has one of these" : "Build it within 5 m of a Herdwarden shrine");
        return false;
    }

    internal static void StopPatches()
    {
        patches?.UnpatchSelf(); patches = null;
        if (world != null) world.m_onZDODestroyed -= DestroyedObject;
        world = null; Destroyed.Clear();
    }
}
