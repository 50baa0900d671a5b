/*
 * Binds each placed attachment piece to a builder post within five metres and keeps one winning
 * attachment of each kind per post. On the owning peer, Bind runs every two seconds. An unbound
 * piece either stamps a fresh identity, the post's identity and the post position into its ZDO, or
 * destroys itself when no post is in reach or the kind is already taken. RefreshPost, run on a
 * post ZDO this peer owns, picks the winner for each kind, records it, sets the effect flag that
 * Speed reads and destroys the losers. A placement prefix blocks invalid builds up front, and
 * destroyed attachments are remembered so a post's flag can be cleared once its winner is gone.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Fenvelor.Farming;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;

namespace Fenvelor.Building;

internal sealed class BuilderAttachment : MonoBehaviour, Hoverable
{
    /// <summary>
    /// ZDO keys on an attachment: the bound post's identity string, the attachment's own identity,
    /// and the post position at bind time; the tombstones written in DestroyedObject carry
    /// DestroyedKey and BindingKey.
    /// </summary>
    internal const string BindingKey = "fenvelor.builder.attachment.post.v1";
    internal const string IdentityKey = "fenvelor.builder.attachment.identity.v1";
    internal const string AnchorKey = "fenvelor.builder.attachment.anchor.v1";
    internal const string DestroyedKey = "fenvelor.builder.attachment.destroyed";
    /// <summary>
    /// Chime is a kind index into Prefabs, Names, Benefits and Costs, and Kinds is the number of
    /// kinds looped over, so each array needs at least Kinds entries.
    /// </summary>
    internal const int Chime = 0;
    internal const int Kinds = 1;
    /// <summary>
    /// Radius in metres for the post search and for the attachment census around a post.
    /// </summary>
    internal const float Reach = 5f;
    internal const float ChimeSpeed = 1.5f;
    private static Harmony patches;
    private static ZDOMan world;

    [SerializeField] internal int Kind;
    private ZNetView view;

    internal static string EffectKey(int kind) { return "fenvelor.builder.attachment.active." + kind; }

    internal static string ChosenKey(int kind) { return "fenvelor.builder.attachment.id." + kind; }

    internal static bool Active(ZDO post, int kind)
    {
        return post != null && post.GetBool(EffectKey(kind));
    }

    /// <summary>
    /// The post is not read, so every post gets four slots.
    /// </summary>
    internal static int WorkerSlots(ZDO post)
    {
        return 4;
    }

    internal static float Speed(ZDO post)
    {
        // A post with an active chime gives 1 × 1.5 = 1.5, otherwise 1.
        return 1f * (Active(post, Chime) ? ChimeSpeed : 1);
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        // Registration in Loaded is what makes this instance visible to VisualTargets and to
        // RefreshPost's rejection of losers.
        Loaded.Add(this);
    }

    private void Start()
    {
        // Re-hooks the destroy callback if ZDOMan.instance has changed since the last hook.
        ObserveWorld();
        // First bind after 0.2 s, then every 2 s until OnDestroy cancels it.
        InvokeRepeating(nameof(Bind), 0.2f, 2f);
    }

    private void OnDestroy()
    {
        CancelInvoke();
        Loaded.Remove(this);
    }

    private void Bind()
    {
        // Only the owner of a real piece writes or checks the binding; ghosts and other peers do
        // nothing.
        if (!view || !view.IsValid() || !view.IsOwner() || view.m_ghost) return;
        ZDO zdo = view.GetZDO(); string bound = zdo.GetString(BindingKey, null);
        // A bound piece never rebinds; it only checks whether its post has chosen another
        // attachment of the same kind.
        if (bound != null)
        {
            // The post is looked up within 2 m of the stored anchor, or of the current position if
            // no anchor was stored, with Guid.Empty passed when the binding does not parse as a
            // Guid.
            ZDO post = FarmStorage.Find(zdo.GetVec3(AnchorKey, transform.position), 2f, "fenvelor.builder.post.v1", System.Guid.TryParse(zdo.GetString(BindingKey, ""), out var anchorId) ? anchorId : Guid.Empty, "Fenvelor_BuilderPost".GetStableHashCode());
            if (post != null)
            {
                string winner = post.GetString(ChosenKey(Kind), "");
                // The piece rejects itself only when the census is ready and the recorded winner
                // is still present in reach, so a vanished winner never takes this piece down with
                // it.
                if (winner.Length > 0 && winner != zdo.GetString(IdentityKey, ""))
                {
                    var rivals = new List<ZDO>();
                    if (FarmCensus.CollectPrefab(post.GetPosition(), Reach, Prefabs[Kind].GetStableHashCode(), rivals) == FarmCensus.State.Ready
                        && rivals.Any(z => z != null && z.IsValid() && z.GetString(IdentityKey, "") == winner)) Reject();
                }
            }
            return;
        }
        // Pieces with no creator id are left unbound and untouched.
        Piece piece = GetComponent<Piece>(); if (!piece || piece.GetCreator() == 0L) return;
        // Duplicate also returns true when the census is not ready, so an uncertain count destroys
        // the piece as well.
        BuilderPost owner = Nearest(transform.position); if (!owner || Duplicate(owner, Kind, zdo.m_uid)) { Reject(); return; }
        // The identity is a new GUID in "N" form, 32 hex digits with no dashes.
        zdo.Set(IdentityKey, Guid.NewGuid().ToString("N")); zdo.Set(BindingKey, owner.View.GetZDO().GetString("fenvelor.builder.post.v1", "")); zdo.Set(AnchorKey, owner.transform.position);
    }

    private void Reject()
    {
        WearNTear wear = GetComponent<WearNTear>();
        if (wear) wear.Destroy();
    }

    /// <summary>
    /// Returns null for ghosts and unbound pieces; otherwise matches the stored binding against the
    /// identity of each loaded post.
    /// </summary>
    internal BuilderPost BoundPost()
    {
        if (!view || !view.IsValid() || view.m_ghost) return null;
        string binding = view.GetZDO().GetString(BindingKey, "");
        if (binding.Length == 0) return null;
        return BuilderPost.Loaded.FirstOrDefault(p => p && p.View && p.View.IsValid() && p.View.GetZDO().GetString("fenvelor.builder.post.v1", "") == binding);
    }

    /// <summary>
    /// Gathers loaded attachments bound to the post, adds the placement ghost when this post is
    /// nearest to it, removes duplicates and keeps at most two.
    /// </summary>
    internal static Transform[] VisualTargets(BuilderPost post, BuilderAttachment ghost)
    {
        List<Transform> targets = Loaded.Where(a => a && a.isActiveAndEnabled && a.BoundPost() == post).Select(a => a.transform).ToList();
        if (ghost && ghost.gameObject.activeInHierarchy && Nearest(ghost.transform.position) == post) targets.Add(ghost.transform);
        return targets.Distinct().Take(2).ToArray();
    }

    /// <summary>
    /// Distances are compared squared against Reach² = 25, so a post exactly 5 m away still counts.
    /// On equal distances the lower GUID wins: two posts both 3 m away resolve to the same post on
    /// every peer, whatever the order of Loaded.
    /// </summary>
    internal static BuilderPost Nearest(Vector3 position)
    {
        BuilderPost best = null; float bestDistance = Reach * Reach; Guid bestId = Guid.Empty;
        foreach (BuilderPost post in BuilderPost.Loaded)
            if (post && post.View && post.View.IsValid() && !post.View.m_ghost && FarmStorage.Identity(post.View.GetZDO(), "fenvelor.builder.post.v1", out Guid id))
            {
                float distance = (post.transform.position - position).sqrMagnitude;
                if (!(distance > bestDistance) && (distance != bestDistance || !best || id.CompareTo(bestId) < 0)) { bestDistance = distance; best = post; bestId = id; }
            }
        return best;
    }

    /// <summary>
    /// except leaves the caller's own ZDO out of the rival search; placement passes ZDOID.None
    /// because no ZDO exists yet.
    /// </summary>
    internal static bool Duplicate(BuilderPost post, int kind, ZDOID except)
    {
        string identity = post.View.GetZDO().GetString("fenvelor.builder.post.v1", "");
        var rivals = new List<ZDO>();
        FarmCensus.State result = FarmCensus.CollectPrefab(post.transform.position, Reach, Prefabs[kind].GetStableHashCode(), rivals);
        return result != FarmCensus.State.Ready || rivals.Any(z => z != null && z.IsValid() && z.m_uid != except && z.GetString(BindingKey, "") == identity);
    }

    internal static void RefreshPost(ZDO post)
    {
        // Only the owning peer of a real builder-post ZDO that has an identity updates the flags.
        if (post == null || post.GetOwner() != ZNet.GetUID() || post.GetPrefab() != "Fenvelor_BuilderPost".GetStableHashCode()) return;
        string identity = post.GetString("fenvelor.builder.post.v1", "");
        if (identity.Length == 0) return;
        var attachments = new List<ZDO>();
        for (int kind = 0; kind < Kinds; kind++)
        {
            // When the census is not ready the kind is skipped, so its stored winner and flag stay
            // as they were.
            if (FarmCensus.CollectPrefab(post.GetPosition(), Reach, Prefabs[kind].GetStableHashCode(), attachments) != FarmCensus.State.Ready) continue;
            // Ordinal ordering by identity makes the fallback winner the same on any peer that
            // sees the same set.
            ZDO[] owned = attachments.Where(z => z != null && z.IsValid() && z.GetString(BindingKey, "") == identity).OrderBy(z => z.GetString(IdentityKey, ""), StringComparer.Ordinal).ToArray();
            string saved = post.GetString(ChosenKey(kind), "");
            // With no bound attachment found, the flag is cleared only when no winner was saved or
            // the saved winner is known destroyed, either locally or through a tombstone; a census
            // that merely misses the winner keeps the flag on.
            bool prior = post.GetBool(EffectKey(kind));
            if (owned.Length > 0)
            {
                // The saved winner is kept while it is still present; otherwise the lowest
                // identity takes over.
                ZDO chosen = owned.FirstOrDefault(z => z.GetString(IdentityKey, "") == saved) ?? owned[0];
        string chosenIdentity = chosen.GetString(IdentityKey, "");
                if (chosenIdentity != saved) post.Set(ChosenKey(kind), chosenIdentity);
                if (!prior) post.Set(EffectKey(kind), true);
                foreach (ZDO rejected in owned.Where(z => z != chosen))
                {
                    BuilderAttachment attachment = FarmRecoveryRecord.Instance<BuilderAttachment>(rejected);
                    // Losers are destroyed only when they are loaded here and owned by this peer.
                    if (attachment && rejected.GetOwner() == ZNet.GetUID()) attachment.Reject();
                }
            }
            else if (prior && (saved.Length == 0 || Destroyed.Contains(saved) || HasTombstone(post, saved))) post.Set(EffectKey(kind), false);
        }
    }

    internal static void ObserveWorld()
    {
        // Repeat calls for the same ZDOMan do nothing; a new world clears the destroyed set.
        if (world == ZDOMan.instance) return;
        if (world != null) world.m_onZDODestroyed -= DestroyedObject;
        world = ZDOMan.instance; Destroyed.Clear();
        if (world != null) world.m_onZDODestroyed += DestroyedObject;
    }

    private static void DestroyedObject(ZDO zdo)
    {
        // Every destroyed ZDO passes through here; only ZDOs carrying an attachment identity are
        // recorded.
        string identity = zdo.GetString(IdentityKey, "");
        if (identity.Length == 0) return;
        Destroyed.Add(identity);
        if (ZNet.instance && ZNet.instance.IsServer())
        {
            // The server also leaves a persistent record at the bind anchor, so peers that missed
            // the event can still find it through HasTombstone.
            ZDO tombstone = ZDOMan.instance.CreateNewZDO(zdo.GetVec3(AnchorKey, zdo.GetPosition()), "Fenvelor_FarmHarvestAllowance".GetStableHashCode());
            tombstone.SetPrefab("Fenvelor_FarmHarvestAllowance".GetStableHashCode()); tombstone.Persistent = true;
            tombstone.Set(DestroyedKey, identity); tombstone.Set(BindingKey, zdo.GetString(BindingKey, ""));
        }
    }

    private static bool HasTombstone(ZDO post, string identity)
    {
        var records = new List<ZDO>();
        // Records are searched within 2 m of the post, where anchored tombstones land, and must
        // match both the identity and this post's binding.
        return FarmCensus.CollectPrefab(post.GetPosition(), 2f, "Fenvelor_FarmHarvestAllowance".GetStableHashCode(), records) == FarmCensus.State.Ready
            && records.Any(r => r != null && r.IsValid() && r.GetString(DestroyedKey, "") == identity && r.GetString(BindingKey, "") == post.GetString("fenvelor.builder.post.v1", ""));
    }

    internal static string Describe(ZDO post)
    {
        // One block per kind, separated by a blank line.
        return string.Join("\n\n", Enumerable.Range(0, Kinds).Select(i => Names[i] + " — " + (Active(post, i) ? "Connected" : "Not connected")));
    }

public string GetHoverName() { return Names[Kind]; }
public float GetHoverOffset() { return 0f; }
public string GetHoverText()
    {
        // The build hint is added only while the piece has no binding.
        return Names[Kind] + "\n" + Benefits[Kind] + (view && view.IsValid() && view.GetZDO().GetString(BindingKey, "").Length > 0 ? "" : "\nNot connected — build it within " + Reach.ToString("0") + " m of a Stonelayer shrine");
    }

    internal static readonly string[] Prefabs = new[] { "Fenvelor_BuilderChime" };
    internal static readonly string[] Names = new[] { "Stonelayer chime" };
    internal static readonly string[] Benefits = new[] { "The Stonelayers build half again as fast" };
internal static readonly (string, int)[][] Costs = new[] { new[] { ("FineWood", 40), ("Silver", 12), ("Chain", 6) } };
    internal static readonly List<BuilderAttachment> Loaded = new();
    private static readonly HashSet<string> Destroyed = new();

internal static void StartPatches()
    {
        // Stopping first keeps repeated starts from patching twice.
        StopPatches();
        patches = new Harmony("com.calnotro.fenvelor.builder.attachments");
        patches.Patch(AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)),
            prefix: new HarmonyMethod(typeof(BuilderAttachment), nameof(Place)));
    }

    /// <summary>
    /// Returning true lets TryPlacePiece run; returning false skips it with __result false and
    /// shows the reason. Pieces without this component are never blocked.
    /// </summary>
    private static bool Place(Player __instance, Piece __0, ref bool __result)
    {
        BuilderAttachment attachment = __0 ? __0.GetComponent<BuilderAttachment>() : null;
        if (!attachment) return true;
        GameObject ghost = __instance.m_placementGhost;
        // The check uses the placement ghost's position, because the piece does not exist yet.
        BuilderPost post = ghost ? Nearest(ghost.transform.position) : null;
        if (post && !Duplicate(post, attachment.Kind, ZDOID.None)) return true;
        __result = false;
        FarmCommandWand.Say(post ? "This Stonelayer shrine already has a " + Names[attachment.Kind].ToLowerInvariant() : "Build it within " + Reach.ToString("0") + " m of a Stonelayer shrine");
        return false;
    }

internal static void StopPatches()
    {
        patches?.UnpatchSelf(); patches = null;
        // Also removes the destroy hook and clears the destroyed set, so a later ObserveWorld
        // hooks afresh.
        if (world != null) world.m_onZDODestroyed -= DestroyedObject;
        world = null; Destroyed.Clear();
    }
}
