/*
 * Makes a shrine-bound building piece spawn creature groups from a fitted trophy, tracking its
 * bond, trophy, group tag and next spawn time on its ZDO. On the owner's first tick, Bind tags the
 * spawner and binds it to the nearest shrine. After that, every two-second Tick finds the bound
 * post, asks Waiting for the first unmet condition, and spawns a group when the stored time
 * passes. UseItem and Interact swap the trophy and clear the spawn time. A Harmony prefix on piece
 * placement applies the same Refusal rule at build time, and destroying the piece drops its
 * trophy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Guarding
{
    /// <summary>
    /// The Work module of the Hearthguard shrine. Fitted with a creature trophy, it brings that
    /// creature: every two to four minutes, while its shrine can work, it spawns a new group of
    /// four to seven of them around itself. Under a war drum they come with one or two stars,
    /// and two-star ones are rarer with larger groups.
    /// </summary>
    sealed class GuardSpawner : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// All six keys are stored on the spawner's ZDO. BindingKey holds the post's
        /// "fenvelor.guard.post.v1" identity; IdentityKey tags the creatures this spawner makes.
        /// </summary>
        internal const string BindingKey = "fenvelor.guard.spawner.post.v1";
        internal const string AnchorKey = "fenvelor.guard.spawner.anchor.v1";
        internal const string IdentityKey = "fenvelor.guard.spawner.v1";
        internal const string TrophyKey = "fenvelor.guard.spawner.trophy.v1";
        internal const string SpawnKey = "fenvelor.guard.spawner.next.v1";
        internal const string TallyKey = "fenvelor.guard.spawner.tally.v1";
        internal const int MaxPerShrine = 2;
        internal const int GroupMin = 4;
        internal const int GroupMax = 7;
        internal const float IntervalMinSeconds = 120f;
        internal const float IntervalMaxSeconds = 240f;
        internal const float FirstSeconds = 20f;
        internal const float Ring = 4f;
        internal const float Leash = 60f;
        internal const float Healthy = 0.9f;
        internal const string Name = "Hearthguard spawner";

        /// <summary>Chance drops per step: each brother above four in the group makes a two-star one less likely
        /// (4 → 40%, 5 → 30%, 6 → 20%, 7 → 10%).</summary>
        internal const float TwoStarStep = 0.1f;
        /// <summary>
        /// 240 s × 10,000,000 ticks per second gives 2.4e9 ticks; Tick treats anything more than
        /// twice this ahead of now as a bad date.
        /// </summary>
        internal static readonly long IntervalMaxTicks = (long)IntervalMaxSeconds * System.TimeSpan.TicksPerSecond;
        /// <summary>
        /// Reads "groups of 4 to 7, every 2 to 4 minutes", since 120/60 and 240/60 format as 2 and
        /// 4.
        /// </summary>
        internal static readonly string Rate = "groups of " + GroupMin.ToString() + " to " + GroupMax.ToString() + ", every " + (IntervalMinSeconds / 60).ToString("0") + " to " + (IntervalMaxSeconds / 60).ToString("0") + " minutes";

        /// <summary>
        /// The integer Range excludes its upper bound, so the +1 makes 7 reachable and the result
        /// falls in 4..7.
        /// </summary>
        internal static int Group() => UnityEngine.Random.Range(GroupMin, GroupMax + 1);
        /// <summary>
        /// A float in 120..240 seconds, converted to ticks to match GuardNetwork.Now and the stored
        /// spawn time.
        /// </summary>
        internal static long Interval() => (long)(UnityEngine.Random.Range(IntervalMinSeconds, IntervalMaxSeconds) * System.TimeSpan.TicksPerSecond);
        internal static float TwoStarChance(int group) => Mathf.Clamp(8 - group, 0, 7) * TwoStarStep;

        /// <summary>No star, unless this is a totem shrine: then one star, or two when the roll beats the group's odds.</summary>
        internal static int Level(bool totem, int group, float roll) => totem ? (roll < TwoStarChance(group) ? 3 : 2) : 1;
        /// <summary>
        /// GuardAttachment.Active(post, 3) is the totem test, and Random.value rolls in 0..1. Tick
        /// calls this once per creature, so stars are rolled one by one within a group.
        /// </summary>
        internal static int Level(ZDO post, int group) => Level(GuardAttachment.Active(post, 3), group, UnityEngine.Random.value);
        /// <summary>
        /// True when any slot holds a guard that is home and idle, with a worker ZDO at 90% health
        /// or more. With max health unset it counts as 200, so 180 passes. With health unset it
        /// counts as full.
        /// </summary>
        internal static bool FighterHome(ZDO post)
        {
            foreach (ZDO slot in GuardRecord.Slots(post))
            {
                GuardState state = GuardRecord.Peek(slot);
                if (state == null || !state.Home || state.Phase != GuardState.Step.Idle) continue;
                ZDO worker = GuardRecord.Worker(slot, state);
                if (worker == null) continue;
                float max = worker.GetFloat(ZDOVars.s_maxHealth, 200f);
                if (worker.GetFloat(ZDOVars.s_health, max) >= max * Healthy) return true;
            }
            return false;
        }

        /// <summary>
        /// Hash of the spawner's prefab name, which Bound uses to scan for spawner ZDOs.
        /// </summary>
        static int Prefab => StringExtensionMethods.GetStableHashCode("Fenvelor_GuardSpawner");
        /// <summary>
        /// Awake adds to this list and OnDestroy removes, so it holds only spawners loaded on this
        /// machine.
        /// </summary>
        internal static readonly List<GuardSpawner> Loaded = new List<GuardSpawner>();

        static Harmony patches;
        ZNetView view;
        WearNTear wear;
        /// <summary>
        /// Local text written by Tick and read by GetHoverText; it is not stored on the ZDO.
        /// </summary>
        string status = "";

        void Awake()
        {
            view = GetComponent<ZNetView>();
            Loaded.Add(this);
            wear = GetComponent<WearNTear>();
            // Destroying the piece through WearNTear runs DropTrophy.
            if (wear) wear.m_onDestroyed += DropTrophy;
        }
        /// <summary>
        /// Tick first runs one second after start, then every two seconds.
        /// </summary>
        void Start() => InvokeRepeating(nameof(Tick), 1f, 2f);
        void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
            if (wear) wear.m_onDestroyed -= DropTrophy;
        }

        /// <summary>
        /// Gives an empty string both for a null ZDO and for a spawner with no trophy.
        /// </summary>
        internal static string Trophy(ZDO spawner) => spawner?.GetString(TrophyKey, "") ?? "";
        internal static string Creature(ZDO spawner) => GuardTrophies.Creature(Trophy(spawner));
        /// <summary>
        /// A null creature fails the pattern, so the hash is 0.
        /// </summary>
        internal static int CreatureHash(ZDO spawner) => Creature(spawner) is string prefab ? StringExtensionMethods.GetStableHashCode(prefab) : 0;

        /// <summary>Every live spawner bound to a post, found with a prefab scan around it.</summary>
        internal static List<ZDO> Bound(ZDO post)
        {
            List<ZDO> result = new List<ZDO>();
            string identity = post?.GetString("fenvelor.guard.post.v1", "") ?? "";
            // An unidentified post has no spawners.
            if (identity.Length == 0) return result;
            List<ZDO> near = new List<ZDO>();
            // Scans for spawner ZDOs within the post's radius plus two metres. When the census
            // isn't Ready, the empty list goes back to the caller.
            if (FarmCensus.CollectPrefab(post.GetPosition(), GuardPost.Radius(post) + 2, Prefab, near) != FarmCensus.State.Ready) return result;
            // Keeps only valid ZDOs whose binding equals this post's identity.
            result.AddRange(near.Where(z => z != null && z.IsValid() && z.GetString(BindingKey, "") == identity));
            return result;
        }

        /// <summary>The closest loaded shrine whose radius holds that spot.</summary>
        internal static GuardPost Nearest(Vector3 position)
        {
            GuardPost found = null;
            float best = float.MaxValue;
            foreach (GuardPost post in GuardPost.Loaded)
            {
                // Skips destroyed or invalid posts and placement ghosts.
                if (!post || !post.View || !post.View.IsValid() || post.View.m_ghost) continue;
                ZDO z = post.View.GetZDO();
                float distance = GuardPost.Flat(post.transform.position, position);
                // Posts whose radius doesn't reach the spot are dropped. On a tie in distance, the
                // post found first stays.
                if (distance > GuardPost.Radius(z) || distance >= best) continue;
                best = distance;
                found = post;
            }

            return found;
        }

        /// <summary>Why a spawner at that spot is not allowed, or null when it can be built:
        /// it must stand inside a shrine's radius, and a shrine takes at most two spawners.</summary>
        internal static string Refusal(Vector3 position, ZDOID except)
        {
            GuardPost post = Nearest(position);
            if (post == null) return "Build it inside a Hearthguard shrine's radius";
            // The except id keeps a spawner from counting itself when Bind checks it after
            // building; placement passes ZDOID.None. Example: one other bound spawner gives 1 < 2
            // and is allowed, two are refused.
            return Bound(post.View.GetZDO()).Count(z => z.m_uid != except) < MaxPerShrine ? null : "This Hearthguard shrine already has " + MaxPerShrine + " spawners";
        }

        /// <summary>The transforms of the shrine's own loaded spawners, at most four.</summary>
        internal static Transform[] VisualTargets(GuardPost post)
        {
            // A missing, invalid or unidentified post yields no targets.
            string identity = post && post.View && post.View.IsValid() ? post.View.GetZDO().GetString("fenvelor.guard.post.v1", "") : "";
            if (identity.Length == 0) return new Transform[0];
            return Loaded
                .Where(g => g && g.view && g.view.IsValid() && g.view.GetZDO().GetString(BindingKey, "") == identity)
                .Select(g => g.transform)
                .Take(4)
                .ToArray();
        }

        /// <summary>
        /// Returns the loaded GuardPost component carrying this spawner's binding, or null when
        /// unbound or not loaded here; Totem uses it for hover text.
        /// </summary>
        internal GuardPost BoundShrine()
        {
            string binding = view && view.IsValid() ? view.GetZDO().GetString(BindingKey, "") : "";
            return binding.Length == 0 ? null : GuardPost.Loaded.FirstOrDefault(p => p && p.View && p.View.IsValid() && p.View.GetZDO().GetString("fenvelor.guard.post.v1", "") == binding);
        }

        /// <summary>The bound post, found by its identity near the anchor recorded when binding.</summary>
        ZDO BoundPost()
        {
            ZDO z = view && view.IsValid() ? view.GetZDO() : null;
            if (z == null) return null;
            // A binding that doesn't parse as a Guid gives no post.
            if (!System.Guid.TryParse(z.GetString(BindingKey, ""), out System.Guid identity)) return null;
            // Searches within two metres of the recorded anchor, or of the spawner itself when no
            // anchor is stored, for a post ZDO with the matching identity and post prefab hash.
            return FarmStorage.Find(z.GetVec3(AnchorKey, transform.position), 2f, "fenvelor.guard.post.v1", identity, StringExtensionMethods.GetStableHashCode("Fenvelor_GuardPost"));
        }

        void Bind()
        {
            ZDO z = view.GetZDO();
            // Binding happens once: a stored binding ends it.
            if (z.GetString(BindingKey, "").Length > 0) return;
            Piece piece = GetComponent<Piece>();
            // Pieces with no creator are left unbound.
            if (!piece || piece.GetCreator() == 0) return;

            // A spawner outside a shrine's radius, or a third one on a shrine, is taken straight back down.
            if (Refusal(transform.position, z.m_uid) is string refused)
            {
                if (wear) wear.Destroy(null, false);
                return;
            }

            GuardPost post = Nearest(transform.position);
            // A fresh identity that Spawn writes onto each creature, so Living can count this
            // spawner's group.
            z.Set(IdentityKey, System.Guid.NewGuid().ToString("N"));
            z.Set(BindingKey, post.View.GetZDO().GetString("fenvelor.guard.post.v1", ""));
            // Stored so BoundPost can look for the post near its own position.
            z.Set(AnchorKey, post.transform.position);
        }

        /// <summary>
        /// Returns the first unmet condition, in this order, as hover text; null means a group may
        /// spawn.
        /// </summary>
        string Waiting(ZDO post, string creature)
        {
            if (post == null) return "Not connected to a Hearthguard shrine";
            if (creature == null) return "Fit a trophy: use one on the spawner";
            if (PostWork.Disabled(post)) return "The shrine's Work is off";
            if (GuardPost.ReadWeapon(post) == null) return "The shrine has no weapon fitted";
            if (!GuardPost.Armed(post)) return "The shrine's " + GuardArms.WeaponWord(GuardPost.ReadWeapon(post)) + " has no " + GuardArms.AmmoWord(GuardPost.ReadWeapon(post)) + " fitted";
            if (GuardCombat.Raid(post.GetPosition(), out _, out _)) return "Paused during the raid";
            if (!FighterHome(post)) return "Waiting for a healthy Hearthguard at home";
            return null;
        }

        /// <summary>The group we spawned that is still alive, anywhere in the world.</summary>
        static int Living(string identity)
        {
            int living = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                ZNetView netView = character ? character.GetComponent<ZNetView>() : null;
                if (netView && netView.IsValid() && !character.IsDead()
                    && netView.GetZDO().GetString("fenvelor.guard.spawned.v1", "") == identity) living++;
            }

            return living;
        }

        void Tick()
        {
            if (!view || !view.IsValid() || view.m_ghost || !ZNet.instance || !ZNetScene.instance) return;
            ZDO z = view.GetZDO();
            // Only the owner writes the binding, so clients never race to set it.
            if (view.IsOwner()) Bind();

            ZDO post = BoundPost();
            string creature = Creature(z);
            string identity = z.GetString(IdentityKey, "");
            string waiting = Waiting(post, creature);
            long now = GuardNetwork.Now;
            long next = z.GetLong(SpawnKey, 0);
            int living = identity.Length > 0 ? Living(identity) : 0;

            // While waiting, the spawn time is left alone, so a time that passed meanwhile spawns
            // on the first tick the conditions hold.
            if (waiting is string message)
            {
                status = message;
                return;
            }

            // With no date set, or one too far ahead, the first group comes twenty seconds from now.
            if (next == 0 || next > now + IntervalMaxTicks * 2)
            {
                if (view.IsOwner()) z.Set(SpawnKey, now + (long)FirstSeconds * System.TimeSpan.TicksPerSecond);
                status = "Starting";
                return;
            }
            if (now < next)
            {
                // Example: 65 s left with three out reads "Next group in 1:05 · 3 <creature name>
                // out".
                status = "Next group in " + Clock(next - now) + (living > 0 ? " · " + living + " " + GuardTrophies.CreatureName(creature) + " out" : "");
                return;
            }
            // Only the owner spawns, so each client running Tick doesn't make its own group.
            if (!view.IsOwner()) return;

            // The next time is stored before spawning.
            z.Set(SpawnKey, now + Interval());
            int count = Group();
            // Creatures are spaced evenly from a random start angle; five get 2π/5, that is 72°
            // apart.
            float first = UnityEngine.Random.Range(0f, Mathf.PI * 2);
            for (int i = 0; i < count; i++) Spawn(creature, identity, first + i * Mathf.PI * 2 / count, Level(post, count));
        }

        static string Clock(long ticks)
        {
            // Negative spans show as 0:00, and minutes aren't capped at 59.
            TimeSpan time = TimeSpan.FromTicks(Math.Max(0L, ticks));
            return ((int)time.TotalMinutes).ToString() + ":" + time.Seconds.ToString("00");
        }

        void Spawn(string creature, string identity, float angle, int level)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(creature);
            // Skips an unknown prefab and an unbound spawner, which has no identity.
            if (!prefab || identity.Length == 0) return;

            // A point four metres out on the flat circle around the spawner.
            Vector3 position = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Ring;
            // Lifts to the ground, or to the water surface when that is higher, plus 0.2 m. If no
            // ground height is found, the spawner's own height stays.
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(position, out float ground)) position.y = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel) + 0.2f;

            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character character = instance.GetComponent<Character>();

            ZNetView netView = instance.GetComponent<ZNetView>();
            // Tagged before SetLevel so Living can count it.
            if (netView && netView.IsValid()) netView.GetZDO().Set("fenvelor.guard.spawned.v1", identity);
            if (character) character.SetLevel(level);
        }

        /// <summary>When the piece is destroyed, the fitted trophy drops on the ground.</summary>
        void DropTrophy()
        {
            // Only the owner drops, so one trophy falls however many clients see the destruction.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ItemDrop.ItemData item = TrophyItem(view.GetZDO());
            if (item == null) return;
            // The key is cleared before the drop, so the trophy can't be handed out twice.
            view.GetZDO().Set(TrophyKey, "");
            ItemDrop.DropItem(item, 1, transform.position + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// Rebuilds a one-item stack of the fitted trophy from ObjectDB. Returns null when no
        /// trophy is set, ObjectDB is absent, or the prefab isn't found.
        /// </summary>
        static ItemDrop.ItemData TrophyItem(ZDO spawner)
        {
            string prefab = Trophy(spawner);
            GameObject prefabInstance = prefab.Length > 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop.ItemData item = prefabInstance ? prefabInstance.GetComponent<ItemDrop>()?.m_itemData?.Clone() : null;
            if (item != null)
            {
                item.m_dropPrefab = prefabInstance;
                item.m_stack = 1;
            }

            return item;
        }

        // ---- Hoverable / Interactable ----

        public string GetHoverName() => Name;
        public float GetHoverOffset() => 1f;
        /// <summary>
        /// True when the loaded bound shrine passes the same attachment check as Level.
        /// </summary>
        bool Totem()
        {
            GuardPost post = BoundShrine();
            return post && GuardAttachment.Active(post.View.GetZDO(), 3);
        }

        public string GetHoverText()
        {
            ZDO z = view && view.IsValid() ? view.GetZDO() : null;
            if (z == null) return Name;

            string creature = Creature(z);
            string body = creature != null
                ? "\nBrings: " + GuardTrophies.CreatureName(creature) + " (" + Rate + ")" + (Totem() ? "\nWar drum: they come with 1 or 2 stars" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Take back the trophy"
                : "\nUse a trophy on it to choose the creature";
            // Appends the Tick status and, for an unbound spawner, a warning. Localize resolves
            // the $KEY_Use token.
            string line = body + (status.Length > 0 ? "\n" + status : "") + (z.GetString(BindingKey, "").Length > 0 ? "" : "\nNot connected — build it inside a Hearthguard shrine's radius");
            return Localization.instance.Localize(Name + line);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use, remote players and invalid views are not handled.
            if (hold || user != Player.m_localPlayer || !view || !view.IsValid()) return false;
            Player player = Player.m_localPlayer;
            ZDO z = view.GetZDO();

            // Without ward access the use is taken but nothing changes.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;

            ItemDrop.ItemData current = TrophyItem(z);
            if (current == null)
            {
                player.Message(MessageHud.MessageType.Center, "Use a trophy on the spawner to choose the creature.");
                return true;
            }
            if (!view.IsOwner()) view.ClaimOwnership();
            // If ownership can't be claimed now, nothing changes.
            if (!view.IsOwner()) return true;

            // Taking the trophy back stops the spawner.
            if (!player.GetInventory().CanAddItem(current, 1))
            {
                player.Message(MessageHud.MessageType.Center, "No room in your inventory for the trophy.");
                return true;
            }

            // The key is cleared first; if AddItem still fails, the trophy name is written back
            // from its drop prefab.
            z.Set(TrophyKey, "");
            if (!player.GetInventory().AddItem(current)) z.Set(TrophyKey, Utils.GetPrefabName(current.m_dropPrefab));
            else player.Message(MessageHud.MessageType.Center, "Trophy taken back. The spawner stops.");
            return true;
        }

        /// <summary>Fits a creature trophy (boss trophies don't fit): this spawner then brings
        /// that creature for the shrine's brothers. Consumes the trophy; a fitted one goes back in
        /// the inventory, and nothing changes when there is no room for it.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Non-trophy items return false, leaving them unhandled.
            if (user != Player.m_localPlayer || item == null || !item.m_dropPrefab || !view || !view.IsValid()) return false;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return false;

            Player player = Player.m_localPlayer;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;

            string creature = GuardTrophies.Creature(item.m_dropPrefab.name);
            if (creature == null)
            {
                player.Message(MessageHud.MessageType.Center, "That trophy can't be used: no creature to bring (boss trophies don't fit).");
                return true;
            }
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return true;

            ZDO z = view.GetZDO();
            ItemDrop.ItemData current = TrophyItem(z);
            // Fitting the same trophy again changes nothing.
            if (current != null && Trophy(z) == item.m_dropPrefab.name)
            {
                player.Message(MessageHud.MessageType.Center, "That trophy is already fitted.");
                return true;
            }
            if (current != null && !player.GetInventory().CanAddItem(current, 1))
            {
                player.Message(MessageHud.MessageType.Center, "No room in your inventory for the trophy that's fitted now.");
                return true;
            }
            // Nothing changes unless one trophy leaves the inventory.
            if (!player.GetInventory().RemoveItem(item, 1)) return true;

            z.Set(TrophyKey, item.m_dropPrefab.name);
            // A zero time makes the next Tick schedule the first group twenty seconds out.
            z.Set(SpawnKey, 0L);
            if (current != null) player.GetInventory().AddItem(current);
            player.Message(MessageHud.MessageType.Center, "Trophy fitted: this spawner brings " + GuardTrophies.CreatureName(creature) + " for the Hearthguards.");
            return true;
        }

        // ---- build-menu restriction ----

        /// <summary>A spawner may only be placed inside a Hearthguard shrine's radius, and only while
        /// that shrine has fewer than two spawners. The check uses the placement ghost's position, so
        /// a spawner can't be dropped somewhere that then immediately deletes itself.</summary>
        internal static void StartPatches()
        {
            // Unpatching first keeps repeated starts from stacking the prefix.
            StopPatches();
            patches = new Harmony("com.calnotro.fenvelor.guard.spawner");
            patches.Patch(AccessTools.Method(typeof(Player), "TryPlacePiece"),
                prefix: new HarmonyMethod(typeof(GuardSpawner), nameof(Place)));
        }

        /// <summary>
        /// A prefix on Player.TryPlacePiece: returning true lets the game place as usual, false
        /// skips placement with __result false.
        /// </summary>
        static bool Place(Player __instance, Piece __0, ref bool __result)
        {
            if (!__0 || !__0.GetComponent<GuardSpawner>()) return true;

            GameObject ghost = __instance.m_placementGhost;
            // With no ghost the spot is refused.
            string refused = ghost ? Refusal(ghost.transform.position, ZDOID.None) : "Build it inside a Hearthguard shrine's radius";
            if (refused == null) return true;
            __result = false;
            FarmCommandWand.Say(refused);
            return false;
        }

        internal static void StopPatches()
        {
            // Removes only the patches made under this Harmony id.
            patches?.UnpatchSelf();
            patches = null;
        }
    }
}
