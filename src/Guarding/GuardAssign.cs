using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace Fenvelor.Guarding
{
    // Sending a Hearthguard to guard another worker's shrine or the Runekeeper's home, and calling it
    // back. A shrine is recognised by its prefab (or by the General's record on a home), and its
    // radius comes from the workers' watch roles. Ask names the shrine, Accept checks the request and
    // replaces it with the shrine's details (Pack), and Execute applies them to the Hearthguard.
    internal static class GuardAssign
    {
        /// <summary>
        /// Guard fights what enters the shrine's radius. Clear first clears dungeons whose entrance
        /// is in that radius, then guards.
        /// </summary>
        internal enum Kind { None, Guard, Clear }

        // The spirit's ZDO key holding the mark of the shrine it guards (see Mark).
        internal const string MarkKey = "fenvelor.guard.assigned.v1";
        // How close the player must stand to the shrine a command acts on.
        internal const float Reach = 8f;
        internal const float Jump = 60f;
        // How an assign command was given (the command's Index).
        internal const int ByWand = 0, ByButton = 1;
        // Why a Hearthguard was called home (the command's Index), for the log.
        internal const int HomeAsked = 0, HomeShrineGone = 1, HomeNoWeapon = 2;

        // What a shrine is, and which watch role gives its radius.
        sealed class Target
        {
            internal Kind Kind;
            internal string Name;
            internal global::Fenvelor.Diagnostics.WorkerWatch.Kind Watch;
        }
        /// <summary>
        /// Built on first use and keyed by the stable hash of the prefab name, which is what
        /// ZDO.GetPrefab returns. A prefab added twice keeps its last entry.
        /// </summary>
        static Dictionary<int, Target> targets;
        static Dictionary<int, Target> Targets
        {
            get
            {
                void Add(string prefab, Kind kind, string name,
                         global::Fenvelor.Diagnostics.WorkerWatch.Kind watch)
                {
                    targets[prefab.GetStableHashCode()] = new Target { Kind = kind, Name = name, Watch = watch };
                }
                if (targets != null) return targets;
                targets = new Dictionary<int, Target>();
                Add("Fenvelor_MiningPost", Kind.Clear, "Orebringer shrine", global::Fenvelor.Diagnostics.WorkerWatch.Kind.Mining);
                Add("Fenvelor_ForagePost", Kind.Clear, "Wildbringer shrine", global::Fenvelor.Diagnostics.WorkerWatch.Kind.Forage);
                Add("Fenvelor_FarmPost", Kind.Guard, "Herdwarden shrine", global::Fenvelor.Diagnostics.WorkerWatch.Kind.Farm);
                Add("Fenvelor_PlantingPost", Kind.Guard, "Seedsower shrine", global::Fenvelor.Diagnostics.WorkerWatch.Kind.Crop);
                Add("Fenvelor_TreePost", Kind.Guard, "Grovetender shrine", global::Fenvelor.Diagnostics.WorkerWatch.Kind.Tree);
                Add("Fenvelor_HaulerPost", Kind.Guard, "Haulwright shrine", global::Fenvelor.Diagnostics.WorkerWatch.Kind.Hauler);
                Add("Fenvelor_FishingPost", Kind.Guard, "Netcaster shrine", global::Fenvelor.Diagnostics.WorkerWatch.Kind.Fishing);
                Add("Fenvelor_UpkeepPost", Kind.Guard, "Hallmender shrine", global::Fenvelor.Diagnostics.WorkerWatch.Kind.Upkeep);
                Add("Fenvelor_BuilderPost", Kind.Guard, "Stonelayer shrine", global::Fenvelor.Diagnostics.WorkerWatch.Kind.Builder);
                return targets;
            }
        }

        // Whether a ZDO is a shrine a Hearthguard can guard, with its kind, name and radius.
        // Invalid handles classify as nothing rather than throwing.
        internal static bool Classify(ZDO z, out Kind kind, out string name, out float radius)
        {
            // The outs are set first, so a false answer always leaves None, "" and 0.
            kind = Kind.None; name = ""; radius = 0f;
            if (z == null || !z.IsValid()) return false;
            Target target;
            if (Targets.TryGetValue(z.GetPrefab(), out target))
            {
                kind = target.Kind; name = target.Name;
                // A radius lookup that throws or gives zero or less falls back to 30.
                try { radius = global::Fenvelor.Diagnostics.WorkerWatchRoles.Radius(target.Watch, z); }
                catch (Exception) { radius = 0f; }
                if (radius <= 0f) radius = 30f;
                return true;
            }
            // The Runekeeper's home is recognised by its General record and always gets a radius
            // of 30.
            if (global::Fenvelor.General.GeneralRecord.Assigned(z) != null)
            {
                kind = Kind.Guard; name = "Runekeeper's home"; radius = 30f;
                return true;
            }
            return false;
        }

        // The assigned shrine's noun, or a generic one when it has none.
        internal static string Where(GuardState s)
        {
            // An empty name yields "another shrine".
            return s.AssignedName.Length > 0 ? "the " + s.AssignedName : "another shrine";
        }

        // The arm's hover status since assignment: "Guarding the <shrine>".
        internal static string GuardingStatus(GuardState s) { return "Guarding " + Where(s); }

        // The assigned shrine's current ZDO when the arm is bound to one and the manager is up; an
        // invalid stub counts as not there.
        internal static ZDO Post(GuardState s)
        {
            if (s == null || !s.Assigned || ZDOMan.instance == null) return null;
            ZDO z = ZDOMan.instance.GetZDO(s.AssignedPost);
            return z != null && z.IsValid() ? z : null;
        }

        // The arm's zone: the shrine's current radius when it answers, else the radius it was
        // assigned with, else the default.
        internal static float Radius(GuardState s)
        {
            ZDO z = Post(s);
            float radius;
            Kind kind;
            string name;
            // Falls back to the current radius, then the stored one, then 30.
            if (z != null && Classify(z, out kind, out name, out radius)) return radius;
            return s.AssignedRadius > 0f ? s.AssignedRadius : 30f;
        }

        // The kind of work the arm was assigned.
        internal static Kind KindOf(GuardState s) { return (Kind)s.AssignedKind; }

        // The assign package: opcode 1, the shrine's ZDOID, position, radius, kind and name.
        internal static byte[] Pack(ZDO target, Kind kind, string name, float radius)
        {
            // The field order must match Unpack exactly.
            var bytes = new ZPackage();
            bytes.Write(1);
            bytes.Write(target.m_uid);
            bytes.Write(target.GetPosition());
            bytes.Write(radius);
            bytes.Write((int)kind);
            bytes.Write(name ?? "");
            return bytes.GetArray();
        }

        static bool Unpack(byte[] data, out ZDOID id, out Vector3 at, out float radius, out Kind kind, out string name)
        {
            id = ZDOID.None; at = Vector3.zero; radius = 0f; kind = Kind.None; name = "";
            // Size is checked before any parsing; an assign package under 20 bytes or over 1024 is
            // refused.
            if (data == null || data.Length < 20 || data.Length > 1024) return false;
            try
            {
                var q = new ZPackage(data);
                // Opcode 1 keeps an ask package (opcode 2) from being read as an assign.
                if (q.ReadInt() != 1) return false;
                id = q.ReadZDOID();
                at = q.ReadVector3();
                radius = q.ReadSingle();
                kind = (Kind)q.ReadInt();
                name = q.ReadString();
                // Every byte must be used. The kind must be Guard or Clear, the radius in (0,
                // 10000], and the name 1 to 64 characters.
                return q.GetPos() == q.Size() && id != ZDOID.None
                    && global::Fenvelor.Farming.FarmCensus.Point(at).IsValid && radius > 0f && radius <= 10000f
                    && (kind == Kind.Guard || kind == Kind.Clear)
                    && name.Length > 0 && name.Length <= 64;
            }
            catch (Exception) { return false; } // a hostile payload kills this one command, not the client
        }

        // The ask package: opcode 2 and the ZDOID of the shrine asked for.
        internal static byte[] Ask(ZDOID target)
        {
            var bytes = new ZPackage();
            bytes.Write(2);
            bytes.Write(target);
            return bytes.GetArray();
        }

        // Reads an ask package strictly; anything else answers ZDOID.None.
        static ZDOID Asked(byte[] data)
        {
            // Only 8 to 64 bytes are read as an ask; trailing bytes also fail.
            if (data == null || data.Length < 8 || data.Length > 64) return ZDOID.None;
            try
            {
                var q = new ZPackage(data);
                if (q.ReadInt() != 2) return ZDOID.None;
                ZDOID id = q.ReadZDOID();
                return q.GetPos() == q.Size() ? id : ZDOID.None;
            }
            catch (Exception) { return ZDOID.None; }
        }

        // Applies an accepted call-home or assign command to the Hearthguard's record.
        internal static void Execute(ZDO record, GuardState s, GuardNetwork.Command c)
        {
            // Slots are stored from 0 and shown from 1, so slot 0 reads "Hearthguard 1".
            string who = "Hearthguard " + (s.Slot + 1);
            if (c.Action == GuardNetwork.Action.CallHome)
            {
                if (!s.Assigned)
                {
                    // Feedback is only written when the command carries a peer.
                    if (c.Peer != 0L) c.Feedback = who + " is already at home.";
                    return; // idempotent: already-home answers nothing
                }
                // The name is read before Unassign clears it.
                string was = Where(s);
                s.Unassign();
                s.RetryAt = 0L;
                // Only an idle Hearthguard's status changes; a busy or downed one keeps its own.
                if (s.Phase == GuardState.Step.Idle) s.Status = "Going home";
                GuardRecord.Save(record, s);
                Jotunn.Logger.LogInfo("Fenvelor guard: Hearthguard " + (s.Slot + 1) + " of the shrine at "
                    + s.Anchor.ToString("0") + " leaves " + was
                    + (c.Index == HomeShrineGone ? " (that shrine is gone)"
                       : c.Index == HomeNoWeapon ? " (no weapon at home)" : "") + ".");
                if (c.Peer != 0L) c.Feedback = who + " is going home to its shrine.";
                return;
            }
            if (c.Action != GuardNetwork.Action.Assign) return;
            if (!s.Living) { c.Feedback = "That Hearthguard slot is empty."; return; }
            ZDOID id;
            Vector3 at;
            float radius;
            Kind kind;
            string name;
            if (!Unpack(c.Data, out id, out at, out radius, out kind, out name))
            { c.Feedback = "That shrine couldn't be read. Try again."; return; }
            // A Hearthguard still moving items refuses before anything is changed.
            if (s.Pending) { c.Feedback = "That Hearthguard is still moving items. Try again in a moment."; return; }
            // Drop any collecting or delivering in progress before the move.
            if (s.Phase == GuardState.Step.Collect)
            {
                // The loot claim is released so others may take that target.
                if (s.Current != null) GuardLoot.Release(s.Current.Target, s.Worker);
                s.Current = null;
                s.Phase = GuardState.Step.Idle;
            }
            if (s.Phase == GuardState.Step.Deliver)
            {
                s.DeliverLink = null;
                s.Phase = GuardState.Step.Idle;
            }
            // An assignment ends any following.
            s.FollowPlayer = 0L; s.FollowName = ""; s.FollowActive = false;
            s.AssignedPost = id;
            s.AssignedAnchor = at;
            s.AssignedRadius = radius;
            s.AssignedKind = (int)kind;
            s.AssignedName = name;
            // LastTarget picks the newest sibling by this time.
            s.AssignedAt = GuardNetwork.Now;
            s.RetryAt = 0L;
            if (s.Phase == GuardState.Step.Idle) s.Status = GuardingStatus(s);
            GuardRecord.Save(record, s);
            Jotunn.Logger.LogInfo("Fenvelor guard: Hearthguard " + (s.Slot + 1) + " of the shrine at "
                + s.Anchor.ToString("0") + " is assigned to the " + name + " at " + at.ToString("0") + ".");
            c.Feedback = who + (kind == Kind.Clear ? " now guards the " + name + ". It clears the dungeons whose entrance is in its radius, nearest first, then guards it." : " now guards the " + name + " and fights what comes inside its radius.")
                + (s.Phase == GuardState.Step.Down ? " It goes there once it has healed." : "");
        }

        // Checks a call-home or assign command before it runs: the target must be a shrine this
        // side classifies, the player must have access and stand close enough, and an assign by
        // wand needs a Hearthguard that follows the player. An accepted assign carries the packed
        // shrine on to Execute.
        // Returns the text to answer the sender with, or null to proceed.
        internal static string Accept(GuardNetwork.Command c, ZDO record, GuardState s, ZDO actor)
        {
            if (c.Action == GuardNetwork.Action.CallHome)
            {
                if (!s.Assigned) return "That Hearthguard is already at home.";
                if ((actor.GetPosition() - s.Anchor).sqrMagnitude > Reach * Reach)
                    return "Stand closer to its Hearthguard shrine and try again.";
                if (!global::Fenvelor.Farming.FarmSettingsNetwork.HasAccess(s.Anchor, c.Player))
                    return "A ward you can't use protects this Hearthguard shrine.";
                // Whatever the sender put in Data and Index is replaced, so Execute always logs a
                // call home as asked.
                c.Data = Array.Empty<byte>();
                c.Index = HomeAsked;
                return null;
            }
            ZDOID id = Asked(c.Data);
            ZDO target = id == ZDOID.None ? null : ZDOMan.instance.GetZDO(id);
            Kind kind;
            string name;
            float radius;
            if (target == null || !Classify(target, out kind, out name, out radius))
                return "Hearthguards can guard another worker's shrine or the Runekeeper's home, not that.";
            if (!global::Fenvelor.Farming.FarmSettingsNetwork.HasAccess(target.GetPosition(), c.Player))
                return "A ward you can't use protects that shrine.";
            // Sending a Hearthguard to the shrine it already guards is refused.
            if (s.AssignedPost == target.m_uid)
                return "Hearthguard " + (s.Slot + 1) + " already guards that " + name + ".";
            // Any index other than ByWand takes the button path.
            if (c.Index == ByWand)
            {
                if ((actor.GetPosition() - target.GetPosition()).sqrMagnitude > Reach * Reach)
                    return "Stand closer to that shrine and try again.";
                if (s.FollowPlayer != c.Player)
                    return "Only a Hearthguard that follows you can be sent to another shrine. Pick it with Follow me on its shrine first.";
            }
            else
            {
                if ((actor.GetPosition() - s.Anchor).sqrMagnitude > Reach * Reach)
                    return "Stand closer to the Hearthguard shrine and try again.";
                if (!global::Fenvelor.Farming.FarmSettingsNetwork.HasAccess(s.Anchor, c.Player))
                    return "A ward you can't use protects this Hearthguard shrine.";
                // By button only once a sibling from the same shrine already guards that target.
                ZDO home = GuardRecord.Post(s);
                if (home == null || !GuardRecord.Slots(home).Select(GuardRecord.Peek)
                        .Any(o => o != null && o.Living && o.AssignedPost == target.m_uid))
                    return "Walk one Hearthguard over first: Follow me, then the command wand on it and on that shrine.";
            }
            // Execute reads this side's package, built from this side's classification, never the
            // sender's data.
            c.Data = Pack(target, kind, name, radius);
            return null;
        }

        // The most recently assigned living Hearthguard of a shrine, if any.
        internal static bool LastTarget(ZDO post, out GuardState sibling)
        {
            // Newest AssignedAt first. LINQ ordering is stable, so on a tie the lowest slot wins.
            sibling = post == null ? null : GuardRecord.Slots(post).Select(GuardRecord.Peek)
                .Where(o => o != null && o.Living && o.Assigned)
                .OrderByDescending(o => o.AssignedAt)
                .FirstOrDefault();
            return sibling != null;
        }

        // The first word of a name, without a trailing "'s".
        internal static string Short(string name)
        {
            if (string.IsNullOrEmpty(name)) return "there";
            int cut = name.IndexOf(' ');
            string word = cut > 0 ? name.Substring(0, cut) : name;
            // "Runekeeper's home" gives "Runekeeper". A null or empty name gives "there", and a
            // name starting with a space is kept whole.
            return word.EndsWith("'s", StringComparison.Ordinal) ? word.Substring(0, word.Length - 2) : word;
        }

        // How many loaded Hearthguards carry this shrine's mark.
        internal static int Guarding(ZDO post)
        {
            if (post == null) return 0;
            string mark = Mark(post.m_uid);
            int n = 0;
            foreach (var onGuard in GuardSpirit.Loaded)
                if (onGuard && onGuard.View && onGuard.View.IsValid()
                    && onGuard.View.GetZDO().GetString(MarkKey, "") == mark) n++;
            return n;
        }

        static HarmonyLib.Harmony patches;

        // Adds the guard count to the hover text of the workers' shrines and crafting stations.
        internal static void Start()
        {
            // Removes earlier patches first, so a second Start never patches twice.
            Stop();
            patches = new HarmonyLib.Harmony("com.calnotro.fenvelor.guard.assign");
            var postfix = new HarmonyMethod(typeof(GuardAssign), nameof(Hover));
            foreach (var type in new[] { typeof(global::Fenvelor.Mining.MiningPost),
                                         typeof(global::Fenvelor.Foraging.ForagePost),
                                         typeof(global::Fenvelor.Farming.FarmPost),
                                         typeof(global::Fenvelor.Hauling.HaulerPost),
                                         typeof(global::Fenvelor.Fishing.FishingPost),
                                         typeof(global::Fenvelor.Upkeep.UpkeepPost),
                                         typeof(global::Fenvelor.Building.BuilderPost),
                                         typeof(CraftingStation) })
            {
                var target = AccessTools.Method(type, nameof(CraftingStation.GetHoverText));
                // A type without a GetHoverText method is skipped.
                if (target != null) patches.Patch(target, postfix: postfix);
            }
            // Every wand use passes ShrineThen first: a shrine, then a Hearthguard, sends it there.
            patches.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem),
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(GuardAssign), nameof(WandUse)));
        }

        // Prefix: returning false skips the use once ShrineThen has sent the Hearthguard.
        static bool WandUse(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            if (fromInventoryGui || !ReferenceEquals(__instance, Player.m_localPlayer) || !Farming.FarmCommandWand.IsWand(item)) return true;
            return !GuardSelection.ShrineThen(Player.m_localPlayer.GetHoverObject());
        }

        internal static void Stop()
        {
            // The field is cleared before unpatching, so a Start during teardown sees none.
            var live = patches;
            patches = null;
            live?.UnpatchSelf();
        }

        /// <summary>
        /// Typed as MonoBehaviour so one postfix serves every patched shrine type.
        /// </summary>
        static void Hover(MonoBehaviour __instance, ref string __result)
        {
            // An empty hover is left alone, and with no spirits loaded no count is made.
            if (string.IsNullOrEmpty(__result) || !__instance || GuardSpirit.Loaded.Count == 0) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view && view.IsValid()) __result += HoverLine(view.GetZDO());
        }

        // A shrine's mark: its ZDOID as user id and id joined with a colon, or "" for none.
        internal static string Mark(ZDOID id)
        {
            // UserID 12345 with ID 7 gives "12345:7". Spirits store this same form under MarkKey,
            // so Guarding can compare the strings.
            return id == ZDOID.None ? "" : id.UserID + ":" + id.ID;
        }

        // The shrine hover's guard line, with the dungeon being cleared when there is one.
        internal static string HoverLine(ZDO post)
        {
            int guarding = Guarding(post);
            // A shrine with nobody on guard adds no line.
            if (guarding <= 0) return "";
            Vector2s dungeon;
            return "\n" + guarding + (guarding == 1 ? " Hearthguard" : " Hearthguards") + " on guard here"
                + (GuardClearing.BeingCleared(post, out dungeon) ? "\n" + GuardClearing.Label(dungeon) : "");
        }
    }
}
