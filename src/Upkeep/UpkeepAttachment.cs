/*
 * Binds player-built chimes to the nearest Hallmender post and records on the post's networked
 * data which single chime of each kind supplies its effect. Each chime polls Bind on its owning
 * peer, either to claim a post or to destroy itself as an extra. RefreshPost, run by the post's
 * owner, chooses one chime by identity, sets the effect flag and rejects extras. Destruction is
 * remembered in a local set and, on the server, in persistent tombstones, so the effect is cleared
 * only on evidence. A Harmony prefix on placement blocks chimes that have no free post in reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Upkeep
{
    /// <summary>One independently built chime on a Hallmender shrine.</summary>
    internal sealed class UpkeepAttachment : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Prefabs, Names, Benefits and Costs are parallel tables indexed by Kind, so each must
        /// hold Kinds entries.
        /// </summary>
        internal static readonly string[] Prefabs =
        {
            "Fenvelor_UpkeepChime"
        };

        internal static readonly string[] Names =
        {
            "Hallmender chime"
        };

        internal static readonly string[] Benefits =
        {
            "The Hallmenders work half again as fast"
        };

        internal static readonly (string prefab, int quantity)[][] Costs =
        {
            new (string, int)[] {("FineWood", 40), ("Silver", 12), ("Chain", 6)}
        };

        /// <summary>
        /// Keys on the chime's ZDO: the identity string of its post, its own Guid identity, and the
        /// post position at bind time, which later serves as search anchor and tombstone position.
        /// </summary>
        internal const string BindingKey = "fenvelor.upkeep.attachment.post.v1";
        internal const string IdentityKey = "fenvelor.upkeep.attachment.identity.v1";
        internal const string AnchorKey = "fenvelor.upkeep.attachment.anchor.v1";
        /// <summary>
        /// Written on tombstone objects to name the chime identity that was destroyed.
        /// </summary>
        internal const string DestroyedKey = "fenvelor.upkeep.attachment.destroyed";
        /// <summary>
        /// Per-kind keys on the post's ZDO: whether that kind's effect is on, and which chime
        /// identity was chosen to supply it.
        /// </summary>
        internal static string EffectKey(int kind) { return "fenvelor.upkeep.attachment.active." + kind; }
        internal static string ChosenKey(int kind) { return "fenvelor.upkeep.attachment.id." + kind; }
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy, so it holds every live instance for
        /// VisualTargets.
        /// </summary>
        internal static readonly List<UpkeepAttachment> Loaded = new List<UpkeepAttachment>();
        /// <summary>
        /// Identities of chimes seen destroyed under the current ZDOMan, cleared whenever that
        /// instance changes.
        /// </summary>
        private static readonly HashSet<string> Destroyed = new HashSet<string>();
        private static Harmony patches;
        private static ZDOMan world;

        [SerializeField] internal int Kind;
        internal const int Chime = 0;
        internal const int Kinds = 1;
        /// <summary>
        /// In metres; Nearest compares squared distances, so the limit there is 25.
        /// </summary>
        internal const float Reach = 5f;
        internal const float ChimeSpeed = 1.5f;
        private ZNetView view;

        internal static bool Active(ZDO post, int kind)
        {
            return post != null && post.GetBool(EffectKey(kind));
        }
        internal static int WorkerSlots(ZDO post) { return 4; }
        /// <summary>
        /// Example: with the chime flag set the multiplier is 1.5, otherwise 1.
        /// </summary>
        internal static float Speed(ZDO post) { return Active(post, Chime) ? ChimeSpeed : 1f; }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            Loaded.Add(this);
        }
        private void Start()
        {
            ObserveWorld();
            // First run after 0.2 s, then every 2 s, so binding and duplicate cleanup keep
            // retrying.
            InvokeRepeating(nameof(Bind), .2f, 2f);
        }
        private void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
        }

        private void Bind()
        {
            // Only the owning peer writes to the ZDO, and placement ghosts never bind.
            if (!view || !view.IsValid() || !view.IsOwner() || view.m_ghost) return;
            ZDO zdo = view.GetZDO();
            // A null default separates "never bound" from an empty stored string; any stored value
            // takes the bound path.
            if (zdo.GetString(BindingKey, null) != null)
            {
                ZDO host;
                Guid key;
                // Finds the bound post within 2 m of the anchor by its parsed identity, or by
                // Guid.Empty if parsing fails, plus the post prefab hash.
                host = FarmStorage.Find(
                    zdo.GetVec3(AnchorKey, transform.position),
                    2f,
                    "fenvelor.upkeep.post.v1",
                    Guid.TryParse(zdo.GetString(BindingKey), out key)
                        ? key
                        : Guid.Empty,
                    StringExtensionMethods.GetStableHashCode("Fenvelor_UpkeepPost"));
                if (host != null)
                {
                    string chosen = host.GetString(ChosenKey(Kind));
                    // When the post has chosen another chime of this kind, this one destroys
                    // itself only after a completed census shows the chosen chime exists, so a
                    // stale choice cannot remove the last chime.
                    if (!string.IsNullOrEmpty(chosen) && chosen != zdo.GetString(IdentityKey))
                    {
                        List<ZDO> branches = new List<ZDO>();
                        if (FarmCensus.CollectPrefab(
                                host.GetPosition(),
                                Reach,
                                StringExtensionMethods.GetStableHashCode(Prefabs[Kind]),
                                branches) == FarmCensus.State.Ready &&
                            branches.Any(z => z != null && z.IsValid() &&
                                z.GetString(IdentityKey) == chosen)) Reject();
                    }
                }
                return;
            }
            Piece piece = GetComponent<Piece>();
            // Only pieces with a creator are claimed; others wait for the next poll.
            if (!piece || piece.GetCreator() == 0L) return;
            UpkeepPost post = Nearest(transform.position);
            // No post in reach, or another chime of this kind already bound to it, destroys this
            // piece.
            if (!post || Duplicate(post, Kind, zdo.m_uid)) { Reject(); return; }
            // A fresh identity per chime lets RefreshPost pick one deterministically among several
            // bound to the same post.
            zdo.Set(IdentityKey, Guid.NewGuid().ToString("N"));
            zdo.Set(BindingKey, post.View.GetZDO().GetString("fenvelor.upkeep.post.v1"));
            zdo.Set(AnchorKey, post.transform.position);
        }
        private void Reject()
        {
            WearNTear wear = GetComponent<WearNTear>();
            if (wear) wear.Destroy();
        }

        internal UpkeepPost BoundPost()
        {
            if (!view || !view.IsValid() || view.m_ghost) return null;
            string binding = view.GetZDO().GetString(BindingKey);
            // Matches by the post's stored identity, not by distance, so a bound chime stays with
            // its post; an empty binding yields null.
            return binding.Length == 0 ? null : UpkeepPost.Loaded.FirstOrDefault(p =>
                p && p.View && p.View.IsValid() &&
                p.View.GetZDO().GetString("fenvelor.upkeep.post.v1") == binding);
        }

        internal static Transform[] VisualTargets(
            UpkeepPost post, UpkeepAttachment ghost)
        {
            // Bound chimes come first and the ghost is appended last, so with two bound chimes
            // Take(2) drops the ghost.
            List<Transform> targets = Loaded
                .Where(a => a && a.isActiveAndEnabled && a.BoundPost() == post)
                .Select(a => a.transform).ToList();
            if (ghost && ghost.gameObject.activeInHierarchy &&
                Nearest(ghost.transform.position) == post) targets.Add(ghost.transform);
            return targets.Distinct().Take(2).ToArray();
        }

        internal static UpkeepPost Nearest(Vector3 position)
        {
            UpkeepPost nearest = null;
            // Starting at Reach squared admits a post at exactly 5 m and rejects any farther one.
            float best = Reach * Reach;
            Guid key = Guid.Empty;
            foreach (UpkeepPost post in UpkeepPost.Loaded)
            {
                Guid candidate;
                if (!post || !post.View || !post.View.IsValid() ||
                    post.View.m_ghost ||
                    !FarmStorage.Identity(post.View.GetZDO(), "fenvelor.upkeep.post.v1",
                        out candidate)) continue;
                float distance = (post.transform.position - position).sqrMagnitude;
                if (distance > best) continue;
                // Equal distances go to the smaller Guid, so every peer picks the same post
                // whatever the order of Loaded.
                if (distance != best || !nearest || candidate.CompareTo(key) < 0)
                { best = distance; nearest = post; key = candidate; }
            }
            return nearest;
        }

        internal static bool Duplicate(UpkeepPost post, int kind, ZDOID except)
        {
            string identity = post.View.GetZDO().GetString("fenvelor.upkeep.post.v1");
            List<ZDO> found = new List<ZDO>();
            // An incomplete census counts as a duplicate, so placement and binding are refused
            // until the area is known.
            if (FarmCensus.CollectPrefab(post.transform.position, Reach,
                    StringExtensionMethods.GetStableHashCode(Prefabs[kind]), found) !=
                FarmCensus.State.Ready) return true;
            // except excludes the caller's own ZDO; Place passes ZDOID.None so any bound chime
            // counts.
            return found.Any(z => z != null && z.IsValid() &&
                z.m_uid != except && z.GetString(BindingKey) == identity);
        }

        internal static void RefreshPost(ZDO post)
        {
            // Only the post's owner proceeds, so one peer writes the chosen and effect keys.
            if (post == null || post.GetOwner() != ZNet.GetUID() ||
                post.GetPrefab() != StringExtensionMethods.GetStableHashCode("Fenvelor_UpkeepPost")) return;
            string identity = post.GetString("fenvelor.upkeep.post.v1");
            if (identity.Length == 0) return;
            List<ZDO> found = new List<ZDO>();
            for (int kind = 0; kind < Kinds; kind++)
            {
                // A kind whose census is not Ready is left unchanged this pass.
                if (FarmCensus.CollectPrefab(post.GetPosition(), Reach,
                        StringExtensionMethods.GetStableHashCode(Prefabs[kind]), found) !=
                    FarmCensus.State.Ready) continue;
                // Ordinal sorting by chime identity gives every owner the same fallback choice.
                ZDO[] branches = found.Where(z => z != null && z.IsValid() &&
                    z.GetString(BindingKey) == identity).OrderBy(
                    z => z.GetString(IdentityKey), StringComparer.Ordinal).ToArray();
                string saved = post.GetString(ChosenKey(kind));
                bool active = post.GetBool(EffectKey(kind));
                if (branches.Length > 0)
                {
                    // A saved choice that still exists keeps its role; otherwise the lowest
                    // identity takes over.
                    ZDO chosen = branches.FirstOrDefault(z =>
                        z.GetString(IdentityKey) == saved);
                    chosen = chosen ?? branches[0];
                    string chosenIdentity = chosen.GetString(IdentityKey);
                    if (chosenIdentity != saved) post.Set(ChosenKey(kind), chosenIdentity);
                    if (!active) post.Set(EffectKey(kind), true);
                    // Extras are destroyed here only when loaded and owned locally; the rest
                    // reject themselves in Bind.
                    foreach (ZDO extra in branches.Where(z => z != chosen))
                    {
                        UpkeepAttachment attachment =
                            FarmRecoveryRecord.Instance<UpkeepAttachment>(extra);
                        if (attachment && extra.GetOwner() == ZNet.GetUID())
                            attachment.Reject();
                    }
                }
                else if (active && (saved.Length == 0 ||
                    Destroyed.Contains(saved) ||
                    HasTombstone(post, saved))) post.Set(EffectKey(kind), false);
            }
        }

        internal static void ObserveWorld()
        {
            // Repeated calls from every chime's Start add the handler only once per ZDOMan
            // instance.
            if (world == ZDOMan.instance) return;
            if (world != null) world.m_onZDODestroyed -= DestroyedObject;
            world = ZDOMan.instance; Destroyed.Clear();
            if (world != null) world.m_onZDODestroyed += DestroyedObject;
        }
        private static void DestroyedObject(ZDO zdo)
        {
            string identity = zdo.GetString(IdentityKey);
            // Only ZDOs carrying a chime identity are tracked.
            if (identity.Length == 0) return;
            Destroyed.Add(identity);
            // The server alone writes a persistent tombstone at the anchor, so peers that missed
            // the destroy event can still find it near the post.
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                ZDO tomb = ZDOMan.instance.CreateNewZDO(
                    zdo.GetVec3(AnchorKey, zdo.GetPosition()),
                    StringExtensionMethods.GetStableHashCode("Fenvelor_FarmHarvestAllowance"));
                tomb.SetPrefab(StringExtensionMethods.GetStableHashCode("Fenvelor_FarmHarvestAllowance"));
                tomb.Persistent = true;
                tomb.Set(DestroyedKey, identity);
                tomb.Set(BindingKey, zdo.GetString(BindingKey));
            }
        }
        private static bool HasTombstone(ZDO post, string identity)
        {
            List<ZDO> found = new List<ZDO>();
            // A 2 m search around the post covers the anchor, which was the post's position at
            // bind time; the tombstone must name both this identity and this post.
            return FarmCensus.CollectPrefab(post.GetPosition(), 2f,
                StringExtensionMethods.GetStableHashCode("Fenvelor_FarmHarvestAllowance"), found) ==
                    FarmCensus.State.Ready &&
                found.Any(r => r != null && r.IsValid() &&
                    r.GetString(DestroyedKey) == identity &&
                    r.GetString(BindingKey) ==
                        post.GetString("fenvelor.upkeep.post.v1"));
        }

        internal static string Describe(ZDO post)
        {
            // Example with the single kind: "Hallmender chime — Connected"; further kinds would
            // follow after blank lines.
            return string.Join("\n\n", Enumerable.Range(0, Kinds).Select(i =>
                Names[i] + " — " + (Active(post, i) ? "Connected" : "Not connected")));
        }

        public string GetHoverName() { return Names[Kind]; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText()
        {
            // The placement hint appears only while the chime has no binding string.
            return Names[Kind] + "\n" + Benefits[Kind] +
                (view && view.IsValid() && view.GetZDO().GetString(BindingKey).Length > 0
                 ? "" : "\nNot connected — build it within " + Reach .ToString("0") +
                        " m of a Hallmender shrine");
        }

        internal static void StartPatches()
        {
            // Stopping first keeps repeated starts from stacking a second prefix.
            StopPatches();
            patches = new Harmony("com.example.fenvelor.upkeep.attachments");
            patches.Patch(AccessTools.Method(typeof(Player), nameof(Player.TryPlacePiece)),
                prefix: new HarmonyMethod(typeof(UpkeepAttachment), nameof(Place)));
        }
        /// <summary>
        /// Harmony prefix: returning true lets the game place the piece; returning false skips
        /// placement with __result false.
        /// </summary>
        private static bool Place(Player __instance, Piece __0, ref bool __result)
        {
            UpkeepAttachment attachment = __0 ? __0.GetComponent<UpkeepAttachment>() : null;
            if (!attachment) return true;
            GameObject ghost = __instance.m_placementGhost;
            UpkeepPost nearest =
                ghost ? Nearest(ghost.transform.position) : null;
            // Uses the ghost's position with the same rules Bind applies after placement.
            if (nearest && !Duplicate(nearest, attachment.Kind, ZDOID.None)) return true;
            __result = false;
            FarmCommandWand.Say(nearest
                ? "This Hallmender shrine already has a " +
                  Names[attachment.Kind].ToLowerInvariant()
                : "Build it within " + Reach.ToString("0") +
                  " m of a Hallmender shrine");
            return false;
        }
        internal static void StopPatches()
        {
            if (patches != null) patches.UnpatchSelf();
            patches = null;
            // Also detaches the destroy handler and drops destroy records, undoing ObserveWorld.
            if (world != null) world.m_onZDODestroyed -= DestroyedObject;
            world = null; Destroyed.Clear();
        }
    }
}
