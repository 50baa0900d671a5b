/*
 * Links add-on buildings to a nearby Orebringer shrine post and records each kind's presence as a
 * flag on the post's ZDO, which the static readers turn into worker slots, radius and speed. A
 * placed attachment polls Bind on its owner and binds once to the nearest post within Reach,
 * storing the post identity, a new identity of its own and the post position. RefreshPost, run by
 * the post's owner, keeps one attachment per kind, sets or clears the flags and destroys the
 * extras. A Harmony prefix on Player.TryPlacePiece blocks placement away from a post or where that
 * kind is already present. Destroyed attachments are remembered in a static set and, on the
 * server, by persistent tombstone ZDOs near the post.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Farming;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Mining
{
    internal sealed class MiningAttachment : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// ZDO keys: the bound post's identity, this attachment's own identity, the post position
        /// at binding time, and the destroyed identity that tombstones carry.
        /// </summary>
        internal const string BindingKey = "fenvelor.mining.attachment.post.v1";
        internal const string IdentityKey = "fenvelor.mining.attachment.identity.v1";
        internal const string AnchorKey = "fenvelor.mining.attachment.anchor.v1";
        internal const string DestroyedKey = "fenvelor.mining.attachment.destroyed";
        /// <summary>
        /// Kind indices into Prefabs, Names, Benefits and Costs, which all use the same order;
        /// Kinds is the count of 4.
        /// </summary>
        internal const int Lodge = 0, Beacon = 1, Idol = 2, Pit = 3, Kinds = 4;
        internal const float Reach = 5f, IdolSpeed = 1.5f;
        internal static readonly string[] Prefabs = { "Fenvelor_MiningLodge", "Fenvelor_MiningBeacon", "Fenvelor_MiningWard", "Fenvelor_MiningPit" };
        internal static readonly string[] Names = { "Orebringer lodge", "Orebringer beacon", "Orebringer idol", "Orebringer mine" };
        internal static readonly string[] Benefits =
        {
            "Room for " + 20.ToString() + " Orebringers instead of " + 8.ToString(),
            "The radius can be set up to " + 1000f.ToString("0") + " m instead of " + 250f.ToString("0") + " m",
            "Orebringers mine and fly 1.5x faster",
            "Orebringers with nothing left to mine go inside and dig here instead, one item every 2 minutes each, from what the shrine's biome holds"
        };
        internal static readonly (string, int)[][] Costs =
        {
            new[] { ("Stone", 120), ("BlackMetal", 35), ("LoxPelt", 10) },
            new[] { ("Stone", 60), ("Silver", 20), ("Crystal", 15) },
            new[] { ("Stone", 40), ("Iron", 20), ("WitheredBone", 12) },
            new[] { ("Stone", 75), ("Silver", 15), ("Wood", 45) }
        };
        /// <summary>
        /// Live instances: Awake adds each one and OnDestroy removes it.
        /// </summary>
        internal static readonly List<MiningAttachment> Loaded = new List<MiningAttachment>();
        /// <summary>
        /// Identities of attachment ZDOs destroyed since the current ZDOMan was observed; emptied
        /// whenever the world changes or the patches stop.
        /// </summary>
        private static readonly HashSet<string> Destroyed = new HashSet<string>();
        private static Harmony patches;
        private static ZDOMan world;
        [SerializeField] internal int Kind;
        private ZNetView view;

        internal static string EffectKey(int kind) => "fenvelor.mining.attachment.active." + kind;
        internal static string ChosenKey(int kind) => "fenvelor.mining.attachment.id." + kind;
        internal static bool Active(ZDO post, int kind) => post != null && post.GetBool(EffectKey(kind));
        /// <summary>
        /// Every effect is read from the post's flag alone, for example an active lodge gives 20
        /// slots and an inactive one 8.
        /// </summary>
        internal static int WorkerSlots(ZDO post) => Active(post, Lodge) ? 20 : 8;
        internal static float RadiusLimit(ZDO post) => Active(post, Beacon) ? 1000f : 250f;
        internal static float Speed(ZDO post) => Active(post, Idol) ? IdolSpeed : 1f;

        /// <summary>
        /// Ranks living workers by summon time, then by slot, and reports whether this worker falls
        /// past the slot limit; with 12 living workers and 8 slots, the 4 summoned last are
        /// retiring.
        /// </summary>
        internal static bool Retiring(ZDO post, MiningState worker)
        {
            if (post == null || worker == null || !worker.Living) return false;
            return MiningRecord.Slots(post).Select(MiningRecord.Peek).Where(s => s != null && s.Living)
                .OrderBy(s => s.SummonedAt).ThenBy(s => s.Slot).Skip(WorkerSlots(post)).Any(s => s.Worker == worker.Worker);
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        private void Start()
        {
            ObserveWorld();
            // Bind is polled, first after 0.2 s and then every 2 s, because ownership and the post
            // may not be ready when Start runs.
            InvokeRepeating("Bind", 0.2f, 2f);
        }
        private void OnDestroy() { CancelInvoke(); Loaded.Remove(this); }

        private void Bind()
        {
            // Only the owner writes the ZDO, and placement ghosts never bind.
            if (!view || !view.IsValid() || !view.IsOwner() || view.m_ghost) return;
            var zdo = view.GetZDO();
            // Once bound, the only check left is whether the post has chosen a different
            // attachment of this kind.
            if (zdo.GetString(BindingKey, null) != null)
            {
                // Looks up the post ZDO within 2 m of the stored anchor; an identity that does not
                // parse is passed as Guid.Empty.
                var owner = FarmStorage.Find(zdo.GetVec3(AnchorKey, transform.position), 2f, "fenvelor.mining.post.v1",
                    Guid.TryParse(zdo.GetString(BindingKey, ""), out var identity) ? identity : Guid.Empty,
                    "Fenvelor_MiningPost".GetStableHashCode());
                if (owner != null)
                {
                    var intended = owner.GetString(ChosenKey(Kind), "");
                    // This attachment is rejected only if the chosen one is actually found near
                    // the post, so a choice whose attachment has vanished does not remove this
                    // one.
                    if (intended.Length > 0 && intended != zdo.GetString(IdentityKey, ""))
                    {
                        var ids = new List<ZDO>();
                        if (FarmCensus.CollectPrefab(owner.GetPosition(), Reach, Prefabs[Kind].GetStableHashCode(), ids) == FarmCensus.State.Ready
                            && ids.Any(z => z != null && z.IsValid() && z.GetString(IdentityKey, "") == intended)) Reject();
                    }
                }
                return;
            }
            var piece = GetComponent<Piece>();
            // Only pieces with a creator bind; others stay unbound and are polled again.
            if (!piece || piece.GetCreator() == 0L) return;
            var post = Nearest(transform.position);
            // Duplicate also returns true when the census is not ready, so in that case the piece
            // is rejected as well.
            if (!post || Duplicate(post, Kind, zdo.m_uid)) { Reject(); return; }
            zdo.Set(IdentityKey, Guid.NewGuid().ToString("N"));
            zdo.Set(BindingKey, post.View.GetZDO().GetString("fenvelor.mining.post.v1", ""));
            // The anchor lets later lookups and tombstones find the post position even when the
            // post is not loaded.
            zdo.Set(AnchorKey, post.transform.position);
        }
        private void Reject() { var body = GetComponent<WearNTear>(); if (body) body.Destroy(null, false); }

        /// <summary>
        /// Matches loaded posts by identity string; returns null when unbound, when this is a
        /// ghost, or when the post is not loaded.
        /// </summary>
        internal MiningPost BoundPost()
        {
            if (!view || !view.IsValid() || view.m_ghost) return null;
            var id = view.GetZDO().GetString(BindingKey, "");
            return id.Length == 0 ? null : MiningPost.Loaded.FirstOrDefault(p => p && p.View && p.View.IsValid()
                && p.View.GetZDO().GetString("fenvelor.mining.post.v1", "") == id);
        }

        /// <summary>
        /// Returns the bound attachments plus the placement ghost if its nearest post is this one,
        /// capped at Kinds + 1 = 5 transforms.
        /// </summary>
        internal static Transform[] VisualTargets(MiningPost post, MiningAttachment ghost)
        {
            var result = Loaded.Where(a => a && a.isActiveAndEnabled && a.BoundPost() == post)
                .Select(a => a.transform).ToList();
            if (ghost && ghost.gameObject.activeInHierarchy && Nearest(ghost.transform.position) == post) result.Add(ghost.transform);
            return result.Distinct().Take(Kinds + 1).ToArray();
        }

        /// <summary>
        /// Searches inclusively within Reach using squared distances.
        /// </summary>
        internal static MiningPost Nearest(Vector3 position)
        {
            MiningPost best = null;
            float bestDistance = Reach * Reach;
            var identity = Guid.Empty;
            foreach (var candidate in MiningPost.Loaded)
            {
                if (candidate && candidate.View && candidate.View.IsValid() && !candidate.View.m_ghost
                    && FarmStorage.Identity(candidate.View.GetZDO(), "fenvelor.mining.post.v1", out var candidateId))
                {
                    float distance = (candidate.transform.position - position).sqrMagnitude;
                    // At an exactly equal distance the smaller identity GUID wins, so two posts
                    // both 3 m away always resolve to the same one regardless of list order.
                    if (distance <= bestDistance && (distance != bestDistance || best == null || candidateId.CompareTo(identity) < 0))
                    { bestDistance = distance; best = candidate; identity = candidateId; }
                }
            }
            return best;
        }

        /// <summary>
        /// except lets an attachment ignore its own ZDO; a census that is not ready counts as a
        /// duplicate.
        /// </summary>
        internal static bool Duplicate(MiningPost post, int kind, ZDOID except)
        {
            string id = post.View.GetZDO().GetString("fenvelor.mining.post.v1", "");
            var ids = new List<ZDO>();
            if (FarmCensus.CollectPrefab(post.transform.position, Reach, Prefabs[kind].GetStableHashCode(), ids) != FarmCensus.State.Ready) return true;
            return ids.Any(z => z != null && z.IsValid() && z.m_uid != except && z.GetString(BindingKey, "") == id);
        }

        internal static void RefreshPost(ZDO post)
        {
            // Only the post's owner refreshes, and only for the real post prefab.
            if (post == null || post.GetOwner() != ZNet.GetUID() || post.GetPrefab() != "Fenvelor_MiningPost".GetStableHashCode()) return;
            string identity = post.GetString("fenvelor.mining.post.v1", "");
            if (identity.Length == 0) return;
            var ids = new List<ZDO>();
            for (int kind = 0; kind < Kinds; kind++)
            {
                // A kind whose census is not ready is left unchanged on this pass.
                if (FarmCensus.CollectPrefab(post.GetPosition(), Reach, Prefabs[kind].GetStableHashCode(), ids) != FarmCensus.State.Ready) continue;
                var attached = ids.Where(z => z != null && z.IsValid() && z.GetString(BindingKey, "") == identity)
                    .OrderBy(z => z.GetString(IdentityKey, ""), StringComparer.Ordinal).ToArray();
                string saved = post.GetString(ChosenKey(kind), "");
                bool wasActive = post.GetBool(EffectKey(kind));
                if (attached.Length > 0)
                {
                    // Keeps the saved choice while it is still attached, otherwise takes the
                    // lowest identity; with attached "a1", "b2" and saved "b2", "b2" stays chosen.
                    var chosen = attached.FirstOrDefault(z => z.GetString(IdentityKey, "") == saved) ?? attached[0];
                    string chosenId = chosen.GetString(IdentityKey, "");
                    if (chosenId != saved) post.Set(ChosenKey(kind), chosenId);
                    if (!wasActive) post.Set(EffectKey(kind), true);
                    // The pit's position is copied onto the post for code reading the post ZDO.
                    if (kind == Pit && post.GetVec3("fenvelor.mining.pit.position.v1", Vector3.zero) != chosen.GetPosition()) post.Set("fenvelor.mining.pit.position.v1", chosen.GetPosition());
                    foreach (var extra in attached.Where(z => z != chosen))
                    {
                        var duplicate = FarmRecoveryRecord.Instance<MiningAttachment>(extra);
                        // Extras are destroyed only when loaded and owned locally; the others stay
                        // until a later refresh.
                        if (duplicate && extra.GetOwner() == ZNet.GetUID()) duplicate.Reject();
                    }
                }
                else if (wasActive && (saved.Length == 0 || Destroyed.Contains(saved) || HasTombstone(post, saved)))
                    post.Set(EffectKey(kind), false);
            }
        }

        /// <summary>
        /// Resubscribes only when the ZDOMan instance changes, moving the handler to the new world
        /// and emptying Destroyed.
        /// </summary>
        internal static void ObserveWorld()
        {
            if (ReferenceEquals(world, ZDOMan.instance)) return;
            if (world != null) world.m_onZDODestroyed -= DestroyedObject;
            world = ZDOMan.instance; Destroyed.Clear();
            if (world != null) world.m_onZDODestroyed += DestroyedObject;
        }

        /// <summary>
        /// Runs for every destroyed ZDO and ignores those without an attachment identity. The
        /// server places a persistent tombstone at the anchor so HasTombstone finds it within 2 m
        /// of the post.
        /// </summary>
        private static void DestroyedObject(ZDO zdo)
        {
            string identity = zdo.GetString(IdentityKey, "");
            if (identity.Length == 0) return;
            Destroyed.Add(identity);
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                var tombstone = ZDOMan.instance.CreateNewZDO(zdo.GetVec3(AnchorKey, zdo.GetPosition()), "Fenvelor_FarmHarvestAllowance".GetStableHashCode());
                tombstone.SetPrefab("Fenvelor_FarmHarvestAllowance".GetStableHashCode());
                tombstone.Persistent = true;
                tombstone.Set(DestroyedKey, identity);
                tombstone.Set(BindingKey, zdo.GetString(BindingKey, ""));
            }
        }

        /// <summary>
        /// A tombstone matches only when both the destroyed identity and the post identity agree.
        /// </summary>
        private static bool HasTombstone(ZDO post, string identity)
        {
            var ids = new List<ZDO>();
            return FarmCensus.CollectPrefab(post.GetPosition(), 2f, "Fenvelor_FarmHarvestAllowance".GetStableHashCode(), ids) == FarmCensus.State.Ready
                && ids.Any(r => r != null && r.IsValid() && r.GetString(DestroyedKey, "") == identity
                    && r.GetString(BindingKey, "") == post.GetString("fenvelor.mining.post.v1", ""));
        }

        /// <summary>
        /// One status line per kind, separated by blank lines.
        /// </summary>
        internal static string Describe(ZDO post) => string.Join("\n\n",
            Enumerable.Range(0, Kinds).Select(i => Names[i] + " — " + (Active(post, i) ? "Connected" : "Not connected")));
        public string GetHoverName() => Names[Kind];
        public float GetHoverOffset() => 0f;
        /// <summary>
        /// The pit additionally shows MiningPit's description of its post; an unbound attachment
        /// adds the placement hint.
        /// </summary>
        public string GetHoverText()
        {
            bool connected = view && view.IsValid() && view.GetZDO().GetString(BindingKey, "").Length > 0;
            var post = connected && Kind == Pit ? BoundPost() : null;
            return Names[Kind] + "\n" + Benefits[Kind] + (post && post.View && post.View.IsValid()
                ? "\n" + MiningPit.Describe(post.View.GetZDO()) : "")
                + (connected ? "" : "\nNot connected — build it within " + Reach.ToString("0") + " m of an Orebringer shrine");
        }

        /// <summary>
        /// Calling StopPatches first keeps repeated starts from patching twice and resets the world
        /// subscription.
        /// </summary>
        internal static void StartPatches()
        {
            StopPatches();
            patches = new Harmony("com.example.fenvelor.mining.attachments");
            patches.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece"),
                prefix: new HarmonyMethod(typeof(MiningAttachment), "Place"));
        }

        /// <summary>
        /// Harmony prefix: returning true lets TryPlacePiece run; returning false with __result
        /// false cancels placement and shows a message. Pieces without MiningAttachment pass
        /// through.
        /// </summary>
        private static bool Place(Player __instance, Piece __0, ref bool __result)
        {
            var attachment = __0 ? __0.GetComponent<MiningAttachment>() : null;
            if (!attachment) return true;
            var ghost = __instance.m_placementGhost;
            var post = ghost ? Nearest(ghost.transform.position) : null;
            // ZDOID.None excludes no existing attachment, since the piece being placed has no ZDO
            // yet.
            if (post != null && !Duplicate(post, attachment.Kind, ZDOID.None)) return true;
            __result = false;
            FarmCommandWand.Say(post ? "This Orebringer shrine already has a " + Names[attachment.Kind].ToLowerInvariant()
                : "Build it within " + Reach.ToString("0") + " m of an Orebringer shrine");
            return false;
        }

        /// <summary>
        /// Undoes the patch and the ZDO-destroyed subscription and forgets all recorded destroyed
        /// identities.
        /// </summary>
        internal static void StopPatches()
        {
            patches?.UnpatchSelf(); patches = null;
            if (world != null) world.m_onZDODestroyed -= DestroyedObject;
            world = null; Destroyed.Clear();
        }
    }
}
