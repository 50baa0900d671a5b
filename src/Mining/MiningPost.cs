/*
 * Runs the mining shrine. About once a second, the owning peer gives the post a random identity if
 * it has none, sets a work value if it is absent, and then refreshes attachment and worker slots.
 * Player input through Interact and UseItem never changes the post directly; it sends
 * MiningNetwork commands instead. The fitted pickaxe is kept packed in the post's ZDO, is read
 * back by ReadTool, and is dropped by the owner when the piece is destroyed. Static helpers clamp
 * the mining radius, test range, and turn survey and setup state into player-facing text.
 */
using System;
using System.Collections.Generic;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Mining
{
    /// <summary>
    /// The Orebringer shrine: owns the persistent worker pool, the pickaxe it puts in their
    /// hands, and the mining radius.
    /// </summary>
    internal sealed class MiningPost : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Every live shrine component. Awake adds it and OnDestroy removes it, so other code can
        /// walk the loaded posts.
        /// </summary>
        internal static readonly List<MiningPost> Loaded = new List<MiningPost>();
        internal const string IdentityKey = "fenvelor.mining.post.v1";
        internal const string ToolKey = "rb_mining_tool", ToolPlayerKey = "rb_mining_tool_player";
        internal const string RadiusKey = "rb_mining_radius", SettingsRevisionKey = "rb_mining_settings_rev";
        /// <summary>
        /// DefaultRadius applies when no radius is stored. ClampRadius keeps results between
        /// MinRadius and the post's limit, and holds the limit itself inside MinRadius..MaxRadius;
        /// BaseRadius replaces a limit that is not finite.
        /// </summary>
        internal const float DefaultRadius = 100f, BaseRadius = 250f, MaxRadius = 1000f, MinRadius = 10f;
        /// <summary>
        /// How long a built hover string is reused before GetHoverText rebuilds it.
        /// </summary>
        internal const float HoverSeconds = .25f;
        internal ZNetView View;
        private WearNTear wear;
        private string hoverText;
        private float hoverAt;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
            // Initialize first runs 0.1 s after spawn and then every second until OnDestroy
            // cancels it, so ownership gained later is still picked up.
            InvokeRepeating(nameof(Initialize), .1f, 1f);
            wear = GetComponent<WearNTear>();
            // Destroying the piece drops the fitted pickaxe; OnDestroy detaches this handler
            // again.
            if (wear) wear.m_onDestroyed += DropTool;
        }

        private void Initialize()
        {
            // This runs on every peer, before the ownership test below.
            MiningAttachment.ObserveWorld();
            if (!View || !View.IsValid() || !View.IsOwner()) return;
            ZDO post = View.GetZDO();
            // The identity is written only once; slot records and workers are later matched
            // against it.
            if (string.IsNullOrEmpty(post.GetString(IdentityKey, "")))
                post.Set(IdentityKey, Guid.NewGuid().ToString("N"));
            // A default of -1 marks the value as absent, so an existing setting, including 0, is
            // left alone.
            if (post.GetLong("fenvelor.post.work.v1", -1) < 0) post.Set("fenvelor.post.work.v1", 1L);
            MiningAttachment.RefreshPost(post);
            // Slot records are only created when this peer is also the server, as
            // MiningRecord.EnsureSlots checks.
            MiningRecord.EnsureSlots(post);
        }

        private void OnDestroy()
        {
            CancelInvoke();
            Loaded.Remove(this);
            if (wear) wear.m_onDestroyed -= DropTool;
        }

        private void DropTool()
        {
            // Only the owner drops the tool, so peers that are not the owner do nothing here.
            if (!View || !View.IsValid() || !View.IsOwner()) return;
            ZDO post = View.GetZDO(); ItemDrop.ItemData tool = ReadTool(post);
            if (tool == null) return;
            // The stored copy is emptied before the item is spawned, so the post no longer reports
            // a fitted pickaxe once the item lies on the ground.
            post.Set(ToolKey, Array.Empty<byte>());
            ItemDrop.DropItem(tool, tool.m_stack, transform.position + Vector3.up, Quaternion.identity);
        }

        internal static ItemDrop.ItemData ReadTool(ZDO post)
        {
            byte[] b = post?.GetByteArray(ToolKey);
            if (b == null || b.Length == 0) return null;
            try
            {
                List<ItemDrop.ItemData> loaded = FarmCargo.Unpack(b);
                // Anything other than exactly one stored pickaxe counts as no tool, as do the
                // unpack failures caught below; other exceptions still propagate.
                return loaded.Count == 1 && IsPickaxe(loaded[0]) ? loaded[0] : null;
            }
            catch (Exception e) when (e is System.IO.IOException || e is System.IO.InvalidDataException || e is ArgumentException) { return null; }
        }

        /// <summary>
        /// A pickaxe here needs shared data, a drop prefab, the Pickaxes skill and a stack above
        /// zero.
        /// </summary>
        internal static bool IsPickaxe(ItemDrop.ItemData item) =>
            item?.m_shared != null && item.m_dropPrefab && item.m_shared.m_skillType == Skills.SkillType.Pickaxes && item.m_stack > 0;

        internal static float Limit(ZDO post) => MiningAttachment.RadiusLimit(post);

        /// <summary>
        /// A null post or a missing value reads as DefaultRadius before clamping.
        /// </summary>
        internal static float Radius(ZDO post) => ClampRadius(post?.GetFloat(RadiusKey, DefaultRadius) ?? DefaultRadius, Limit(post));

        /// <summary>
        /// Example: with a limit of 2000, max becomes 1000, and a value of 5 is raised to 10. With
        /// a NaN limit, max is 250, and a NaN value then yields min(100, 250) = 100.
        /// </summary>
        internal static float ClampRadius(float value, float limit)
        {
            float max = float.IsNaN(limit) || float.IsInfinity(limit) ? BaseRadius : Mathf.Clamp(limit, MinRadius, MaxRadius);
            return float.IsNaN(value) || float.IsInfinity(value) ? Mathf.Min(DefaultRadius, max) : Mathf.Clamp(value, MinRadius, max);
        }

        /// <summary>
        /// Both points must pass the census validity check and the radius must lie within
        /// MinRadius..MaxRadius. The distance test compares squares, so a radius of 100 accepts a
        /// point 99 away and rejects one 101 away.
        /// </summary>
        internal static bool Inside(Vector3 anchor, Vector3 point, float radius) =>
            FarmCensus.Point(anchor).IsValid && FarmCensus.Point(point).IsValid &&
            !float.IsNaN(radius) && radius >= MinRadius && radius <= MaxRadius &&
            (point - anchor).sqrMagnitude <= radius * radius;

        /// <summary>
        /// A missing value reads as 0 and a null post as -1.
        /// </summary>
        internal static long SettingsRevision(ZDO post) => post?.GetLong(SettingsRevisionKey, 0) ?? -1L;

        internal static void Bump(ZDO post)
        {
            long v = SettingsRevision(post);
            // The revision stops at long.MaxValue instead of wrapping to a negative value.
            post.Set(SettingsRevisionKey, v < long.MaxValue ? v + 1 : v);
        }

        internal static string ToolText(ItemDrop.ItemData tool) => tool == null
            ? "none — hold a pickaxe and press Use"
            : Localization.instance.Localize(tool.m_shared.m_name) + " (tier " + tool.m_shared.m_toolTier + ")";

        /// <summary>One honest sentence about what is in range: which deposits survey turns up, why some are skipped, and whether a near dungeon is open.</summary>
        internal static string SurveyText(MiningTargets.Survey survey)
        {
            // A missing survey, or one that reports a problem, produces a sentence that states
            // only the reason.
            if (survey == null || survey.Problem != null) return "In range: unknown (" + (survey?.Problem ?? "no survey") + ")";
            string also = survey.Unbuilt > 0 ? " · " + survey.Unbuilt + (survey.Unbuilt == 1 ? " zone" : " zones") + " of the range still to explore" : "";
            if (survey.Deposits == 0 && survey.Dungeons == 0)
                return survey.Unbuilt <= 0 ? "In range: nothing left to mine" : "In range: nothing found yet" + also;
            string deposits = survey.Deposits + (survey.Deposits == 1 ? " deposit" : " deposits");
            if (survey.Skipped > 0) deposits += " (" + survey.Skipped + " unticked on the Ores tab)";
            if (survey.Locked > 0) deposits += " (" + survey.Locked + " need a tier " + survey.LockedTier + " pickaxe)";
            else if (!survey.ToolKnown && survey.Deposits > 0) deposits += " (fit a pickaxe to judge tiers)";
            // The "waiting" wording is chosen by an exact match on this reason string; any other
            // reason reads as "held back".
            if (survey.Gated > 0) deposits += survey.GatedReason == "Waiting for the world's progression state"
                ? " (" + survey.Gated + " waiting — " + survey.GatedReason + ")" : " (" + survey.Gated + " held back — " + survey.GatedReason + ")";
            string dungeons = survey.Dungeons + (survey.Dungeons == 1 ? " dungeon" : " dungeons") + " with ore";
            // Dungeons in a warded survey are reported as open, otherwise as cleared.
            string what = survey.Warded ? "open" : "cleared";
            if (survey.Dungeons > 0 && survey.DungeonsGated == "Waiting for the world's progression state")
                dungeons += " (waiting — " + survey.DungeonsGated + ")";
            else if (survey.Dungeons > 0 && survey.DungeonsGated != null) dungeons += " (held back — " + survey.DungeonsGated + ")";
            else if (survey.Dungeons > 0)
                dungeons += survey.DungeonsCleared == survey.Dungeons ? " (" + what + ")"
                    : survey.DungeonsCleared == 0 ? " (not " + what + ": " + survey.DungeonNote + ")"
                    : " (" + survey.DungeonsCleared + " " + what + "; " + survey.DungeonNote + ")";
            // Example: 3 deposits with 1 skipped, a known tool, no dungeons and 2 unbuilt zones
            // give "In range: 3 deposits (1 unticked on the Ores tab) · 0 dungeons with ore · 2
            // zones of the range still to explore".
            return "In range: " + deposits + " · " + dungeons + also;
        }

        /// <summary>Why a mining post will not send its Orebringers out, or null when it is ready.</summary>
        internal static string SetupGap(ZDO post)
        {
            // The checks run in setup order, so the first missing step is the one reported: the
            // shrine, then the pickaxe, then at least one linked output chest.
            if (post == null) return "Shrine unavailable";
            if (ReadTool(post) == null) return "Fit a pickaxe: hold one and press Use on the shrine";
            MiningOutputs o = MiningOutputs.Of(post);
            return o == null || o.Chests.Count == 0 ? "Link an output chest with the command wand" : null;
        }

        /// <summary>
        /// Returns null for any ZDO that is not a mining post, including a null post, so other
        /// workplaces pass unchanged; a mining post reports its setup gap.
        /// </summary>
        internal static string WorkGate(ZDO post) => post?.GetPrefab() != "Fenvelor_MiningPost".GetStableHashCode() ? null : SetupGap(post);

        public string GetHoverName() => "Orebringer shrine";
        public float GetHoverOffset() => 1.2f;

        public string GetHoverText()
        {
            if (!View || !View.IsValid()) return "Orebringer shrine";
            // The last text is reused for HoverSeconds of unscaled time.
            if (hoverText != null && Time.unscaledTime - hoverAt < HoverSeconds) return hoverText;
            hoverAt = Time.unscaledTime;
            ZDO post = View.GetZDO();
            MiningOutputs outputs = MiningOutputs.Of(post);
            int living = MiningRecord.Living(post), slots = MiningAttachment.WorkerSlots(post);
            // Outputs shows the linked chests out of six. The renewal line appears only when there
            // are crypts to renew, and the summoning hint only when slots are free.
            return hoverText = Localization.instance.Localize("Orebringer shrine\n[<color=yellow><b>$KEY_Use</b></color>] Configure (hold a pickaxe to fit it)") +
                "\nOrebringers: " + living + "/" + slots +
                "\nPickaxe: " + ToolText(ReadTool(post)) + "\nOutputs: " + (outputs?.Chests.Count ?? 0) + "/" + 6 +
                (MiningRenewal.Wanted(post) is int renew && renew > 0 ? "\nCrypts to renew: " + renew + " (use a Rune of Renewal on the shrine)" : "") +
                (living < slots ? "\nUse an Orebringer summoning stone here to summon an Orebringer" : "");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and other players' interactions are ignored.
            if (hold || user != Player.m_localPlayer) return false;
            // Holding a pickaxe fits it to the shrine instead of opening its window.
            if (IsPickaxe(user.GetRightItem())) return Fit(user.GetRightItem());
            MiningPanel.OpenPost(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only the local player's use of an item that has a drop prefab is handled.
            if (user != Player.m_localPlayer || item == null || !item.m_dropPrefab) return false;
            // Link mode belongs to the whole post here.
            if (FarmCommandWand.IsWand(item) && Hauling.HaulerSelection.Active) return Hauling.HaulerSelection.Target(gameObject);
            // Otherwise the wand goes to the mining selection for this post, with a null post when
            // the view is invalid.
            if (FarmCommandWand.IsWand(item)) return MiningSelection.Use(View && View.IsValid() ? View.GetZDO() : null, null, user, item);
            if (IsPickaxe(item)) return Fit(item);
            if (MiningRenewal.IsRune(item)) return UseRune();
            // A dungeon key is only requested from MiningNetwork, carrying the settings revision
            // and the item signature.
            if (DungeonKey.IsKey(item)) return MiningNetwork.Instance && MiningNetwork.Instance.Request(new MiningNetwork.Command { Action = MiningNetwork.Action.FitKey, Subject = View.GetZDO().m_uid, Revision = SettingsRevision(View.GetZDO()), Data = FarmWorkerInventory.Signature(item) });
            // Any item not matched above, other than the summoning offering, is refused.
            if (item.m_dropPrefab.name != "Fenvelor_MiningOffering") return false;
            // Summoning sends only the post id.
            return MiningNetwork.Instance && MiningNetwork.Instance.Request(new MiningNetwork.Command { Action = MiningNetwork.Action.Summon, Subject = View.GetZDO().m_uid });
        }

        private bool UseRune()
        {
            if (!View || !View.IsValid() || !MiningNetwork.Instance) return false;
            ZDO post = View.GetZDO();
            // When nothing needs renewing, the player is told so and true is returned, so the use
            // counts as handled without sending a request.
            if (MiningRenewal.Wanted(post) == 0)
            {
                MiningNetwork.Say("Nothing to renew yet. The shrine renews crypts only once every open crypt in its range is mined out. Your rune was not used.");
                return true;
            }
            return MiningNetwork.Instance.Request(new MiningNetwork.Command { Action = MiningNetwork.Action.UseRune, Subject = post.m_uid, Revision = SettingsRevision(post) });
        }

        private bool Fit(ItemDrop.ItemData item)
        {
            if (!View || !View.IsValid() || !MiningNetwork.Instance) return false;
            ZDO post = View.GetZDO();
            // A second pickaxe is refused while one is fitted; this path still returns true after
            // the message.
            if (ReadTool(post) != null)
            {
                MiningNetwork.Say("A pickaxe is already fitted. Return it from the shrine's window first.");
                return true;
            }
            // The fit is only requested here; the settings revision and item signature are sent
            // with the request.
            return MiningNetwork.Instance.Request(new MiningNetwork.Command
            { Action = MiningNetwork.Action.FitTool, Subject = post.m_uid, Revision = SettingsRevision(post), Data = FarmWorkerInventory.Signature(item) });
        }
    }
}
