/*
 * Manages a farm worker creature: it registers itself in a shared list, heals itself slowly while
 * its owner runs it, and turns the worker's harvest or planting record and its post's chest links
 * into short labels for players. A plain press from the local player opens the worker's inventory
 * panel. An item used on it goes to the command wand. Retire removes the creature only when the
 * caller's token matches and no item transfer is in progress. A companion AI class keeps the
 * creature from running any behaviour of its own.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal sealed class FarmSpirit : MonoBehaviour, Interactable
    {
        internal const string FarmKey = "fenvelor.spirit.farm";
        internal const string TokenKey = "fenvelor.spirit.token";
        internal const string AnchorKey = "fenvelor.spirit.anchor";
        /// <summary>
        /// Holds the network time, in ticks, of the last heal pass. It is kept on the ZDO, so
        /// whichever client owns the worker measures the time since the last heal from the same
        /// stamp.
        /// </summary>
        internal const string HealTimeKey = "fenvelor.spirit.healedAt";
        /// <summary>
        /// Fraction of maximum health restored over one full in-game day. With 200 maximum health,
        /// that is 20 health per day, spread across the heal passes.
        /// </summary>
        internal const float DailyHealingFraction = .1f;
        /// <summary>
        /// Every live worker, added in Awake and removed in OnDestroy.
        /// </summary>
        internal static readonly List<FarmSpirit> Loaded = new();
        /// <summary>
        /// Reason prefixes, compared ordinally with StartsWith in Deephold, that mark a full chest
        /// belonging to a planting role rather than to harvest work.
        /// </summary>
        internal static readonly string[] ReserveFull = { "Starter chest full", "Storage full; checking the next shared chest" };
        private string playerStatus = "Waiting for farm";
        private float nextStatus;
        /// <summary>
        /// The cached roster position; -1 means no post or no slot, and the name then shows without
        /// a number.
        /// </summary>
        private int slot = -1;
        private float nextSlot;
        internal ZNetView View { get; private set; }
        internal string Label
        {
            get
            {
                // Anything that is not planting, or has no valid view, is labelled as the herding
                // worker.
                if (!View || !View.IsValid() || !WorkerContext.IsPlanting(View.GetZDO())) return "Herdwarden";
                return global::Fenvelor.Planting.PlantTwins.IsTree(View.GetZDO()) ? "Grovetender" : "Seedsower";
            }
        }

        internal string DisplayName
        {
            get
            {
                if (!View || !View.IsValid()) return Label;
                // The roster lookup runs at most once every 2 unscaled seconds, and other calls
                // reuse the cached slot. Slot 0 is shown as 1, so the name reads as the label
                // followed by " 1".
                if (Time.unscaledTime >= nextSlot)
                {
                    nextSlot = Time.unscaledTime + 2f;
                    var host = GetComponent<FarmSpiritTravel>();
                    var post = host ? host.Post : null;
                    var view = post ? post.GetComponent<ZNetView>() : null;
                    slot = view && view.IsValid() ? FarmRoster.Slot(view.GetZDO(), View.GetZDO()) : -1;
                }
                return slot < 0 ? Label : Label + " " + (1 + slot);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holds, other players and workers with invalid views are refused, so only the local
            // player's plain press opens the panel.
            if (hold || user != Player.m_localPlayer || !user || !View || !View.IsValid()) return false;
            FarmInventoryPanel.Open(this);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return FarmCommandWand.Use(this, user, item); }

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Loaded.Add(this);
            // The first heal pass runs after 1 second and then every 10 seconds, until OnDestroy
            // cancels it.
            InvokeRepeating(nameof(HealSlowly), 1f, 10f);
        }
        private void HealSlowly()
        {
            Character creature = GetComponent<Character>();
            // Only the owner heals, so one client writes the heal timestamp. Dead or zero-health
            // creatures are skipped.
            if (!View || !View.IsValid() || !View.IsOwner() || !ZNet.instance || !EnvMan.instance ||
                !creature || creature.IsDead() || creature.GetHealth() <= 0f) return;
            long now = ZNet.instance.GetTime().Ticks;
            ZDO zdo = View.GetZDO();
            // On the first pass the stored value defaults to now, so no time has elapsed and
            // nothing heals. The stamp is written before the amount is computed, so each interval
            // is counted once.
            long previous = zdo.GetLong(HealTimeKey, now);
            zdo.Set(HealTimeKey, now);
            // Ticks are 100 ns units, so dividing by 1e7 gives seconds. For a 10 s interval, an
            // 1800 s day and 200 maximum health, the result is 200 × 0.1 × 10 / 1800 ≈ 0.11.
            float amount = HealingAmount(creature.GetHealth(), creature.GetMaxHealth(), (now - previous) / 1e7, EnvMan.instance.m_dayLengthSec);
            if (amount > 0f) creature.Heal(amount, false);
        }
        internal static float HealingAmount(float health, float maximum, double seconds, double daySeconds)
        {
            // Non-finite inputs, a dead or full creature, and non-positive time or day length all
            // give zero.
            if (!FarmMembership.Finite(health) || !FarmMembership.Finite(maximum) ||
                !FarmMembership.Finite(seconds) || !FarmMembership.Finite(daySeconds) ||
                health <= 0f || maximum <= health || seconds <= 0d || daySeconds <= 0d) return 0f;
            // The result is capped at the missing health, so a long absence can fill health but
            // never go past the maximum.
            return (float)Math.Min(maximum - health, maximum * DailyHealingFraction * seconds / daySeconds);
        }

        internal string Activity()
        {
            var post = FarmStorage.PostFor(this);
            var givenZdo = FarmRecoveryRecord.Find(this);
            var given = FarmRecoveryRecord.Read(givenZdo);
            // With no post or no readable record, the worker is reported as idle.
            if (!post || given == null) return "Idle";
            if (FarmWorkerInventory.IsOpen(givenZdo, ZNet.instance.GetTime().Ticks)) return "Inventory open";
            var postZdo = post.GetComponent<ZNetView>().GetZDO();
            // When work is off, the label shows idle only if the job boundary check on the record
            // fails.
            if (PostWork.Disabled(postZdo) && !WorkerJobBoundary.Current(given)) return "Idle (work off)";
            // A planting post uses the planting label, except during the item-handling phases,
            // which fall through to the shared switch below.
            if (post.IsPlanting && given.Phase != FarmHarvestState.Step.Exchanging &&
                given.Phase != FarmHarvestState.Step.Rolling && given.Phase != FarmHarvestState.Step.Recovering &&
                given.Phase != FarmHarvestState.Step.Dropping)
            {
                return global::Fenvelor.Planting.PlantWork.Activity(given);
            }
            switch (given.Phase)
            {
                case FarmHarvestState.Step.Casting:
                case FarmHarvestState.Step.Approaching: return "Harvesting";
                case FarmHarvestState.Step.Carrying:
                case FarmHarvestState.Step.Depositing: return "Going to a chest";
                case FarmHarvestState.Step.Returning: return "Returning";
                case FarmHarvestState.Step.Exchanging: return "Handing over items";
                case FarmHarvestState.Step.Rolling:
                case FarmHarvestState.Step.Recovering:
                case FarmHarvestState.Step.Dropping: return "Recovering items";
            }
            // Phases the switch does not name reach the chest checks. A storage blob that cannot
            // be read counts the same as having no chests.
            if (!FarmStorageState.TryRead(postZdo.GetByteArray("fenvelor.storage.v1"), out var links) || links.Chests.Count == 0)
                return "Needs a chest";
            // Only these two exact reason strings count as full chests. Any other non-empty reason
            // shows as Paused.
            if (given.Reason == "Storage full" || given.Reason == "Storage full — checking the next chest in order")
                return "Chests full";
            return string.IsNullOrEmpty(given.Reason) ? "Idle" : "Paused";
        }
        internal string PlayerStatus()
        {
            // The status is recomputed at most every half second, and between updates the cached
            // string is returned.
            if (Time.unscaledTime < nextStatus) return playerStatus;
            nextStatus = Time.unscaledTime + .5f;
            var post = FarmStorage.PostFor(this);
            var state = FarmRecoveryRecord.Find(this);
            var given = FarmRecoveryRecord.Read(state);
            if (!post || given == null) return playerStatus = "Waiting for farm";
            if (FarmWorkerInventory.IsOpen(state, ZNet.instance.GetTime().Ticks)) return playerStatus = "Inventory open — work paused";
            if (PostWork.Disabled(post.GetComponent<ZNetView>().GetZDO()))
                return playerStatus = WorkerJobBoundary.Current(given)
                    ? "Finishing current job; Work OFF next"
                    : "Work disabled - idle at shrine";
            if (given.Phase == FarmHarvestState.Step.Exchanging) return playerStatus = "Finishing item transfer";
            if (post.IsPlanting) return playerStatus = Deephold(post, given, PlainStatus.Say(global::Fenvelor.Planting.PlantWork.Status(given)));
            // Recovery phases, and reasons that mention unresolved or interrupted work or the
            // original chest, take precedence over the destination checks.
            if (given.Phase == FarmHarvestState.Step.Rolling || given.Phase == FarmHarvestState.Step.Recovering ||
                given.Phase == FarmHarvestState.Step.Dropping || given.Reason.Contains("unresolved") ||
                given.Reason.Contains("interrupted") || given.Reason.Contains("original chest"))
                return playerStatus = PlainStatus.Say(BlockingStatus(given));
            var post_zdo = post.GetComponent<ZNetView>().GetZDO();
            if (!FarmStorageState.TryRead(post_zdo.GetByteArray("fenvelor.storage.v1"), out var links))
                return playerStatus = "Destination unavailable";
            if (links.Chests.Count == 0) return playerStatus = "Destination not assigned";
            // The chest order comes from the record. Validate returns null when the chest it
            // picks, given through the out parameter, is usable; otherwise it returns the text
            // shown after the dash.
            var order = links.Priority(given);
            var reason = FarmStorage.Validate(post, order, out var chest);
            if (reason != null) return playerStatus = "Destination unavailable — " + reason;
            if (chest.IsInUse()) return playerStatus = "Destination in use — close the chest to resume";
            if (!string.IsNullOrEmpty(given.Reason)) return playerStatus = Deephold(post, given, PlainStatus.Say(BlockingStatus(given)));
            // Any phase not named here, including the earlier ones, shows the waiting-for-adults
            // text.
            return playerStatus = given.Phase == FarmHarvestState.Step.Approaching || given.Phase == FarmHarvestState.Step.Casting ? "Harvesting" :
                given.Phase == FarmHarvestState.Step.Carrying || given.Phase == FarmHarvestState.Step.Depositing ? "Delivering loot" :
                given.Phase == FarmHarvestState.Step.Returning ? "Returning to farm" : "Waiting for enough adults";
        }

        /// <summary>
        /// Adds a storage hint to a full-chest message. Reasons with a ReserveFull prefix read the
        /// planting role's chest links, and the two exact full reasons read the work links;
        /// anything else returns the text unchanged. It counts linked chests whose prefab
        /// VaultHint.Deephold accepts and whose container, found within 2 units by its identity,
        /// VaultHint.Unset accepts, then passes that count and the total link count to Explain.
        /// </summary>
        internal static string Deephold(FarmPost post, FarmHarvestState state, string text)
        {
            if (!post || state == null || string.IsNullOrEmpty(state.Reason)) return text;
            bool role = Array.Exists(ReserveFull, r => state.Reason.StartsWith(r, StringComparison.Ordinal));
            if (!role && state.Reason != "Storage full" && state.Reason != "Storage full — checking the next chest in order") return text;
            var post_zdo = post.GetComponent<ZNetView>().GetZDO();
            if (post_zdo == null || !(role
                ? global::Fenvelor.Planting.PlantStorage.ReadRole(post_zdo, true, global::Fenvelor.Planting.PlantTwins.IsTree(state), out var links)
                : FarmStorageState.ReadWork(post_zdo, state, out links))) return text;
            int deep = 0;
            foreach (var link in links.Chests)
                if (global::Fenvelor.Vault.VaultHint.Deephold(link.Prefab) &&
                    global::Fenvelor.Vault.VaultHint.Unset(FarmStorage.Find(link.Position, 2f,
                        "fenvelor.storage.identity.v1", link.Chest, link.Prefab))) deep++;
            return global::Fenvelor.Vault.VaultHint.Explain(text, deep, links.Chests.Count);
        }
        internal static string BlockingStatus(FarmHarvestState state)
        {
            // The two known full reasons are rewritten into player text, and any other reason is
            // shown verbatim.
            if (state.Reason == "Storage full")
                return "Destinations full — no linked chest has room for the harvest loot";
            if (state.Reason == "Storage full — checking the next chest in order")
                return "Destination full — checking the next linked chest";
            if (!string.IsNullOrEmpty(state.Reason)) return state.Reason;
            // An empty reason falls back to the phase: Rolling reports loot collection, and every
            // other phase reports waiting for drops to settle.
            return state.Phase == FarmHarvestState.Step.Rolling ? "Finishing harvest loot collection" :
                "Recovering cargo — waiting for item drops to settle";
        }

        internal void Retire(string token)
        {
            // Only the owner may destroy the worker, and only when the caller's token equals the
            // one stored on the ZDO; a missing stored token reads as an empty string.
            if (!View || !View.IsValid() || !View.IsOwner() || View.GetZDO().GetString(TokenKey, "") != token) return;
            var state = FarmRecoveryRecord.Find(this);
            var harvest = FarmRecoveryRecord.Read(state);
            // A record that exists but cannot be read also blocks removal, as do planting work
            // still needing settlement and phases with items in transit. When no record exists,
            // the worker is destroyed.
            if (state != null && (harvest == null || harvest.Planting.Length != 0 && global::Fenvelor.Planting.PlantWork.NeedsSettlement(harvest) ||
                harvest.Phase == FarmHarvestState.Step.Exchanging || harvest.Phase == FarmHarvestState.Step.Depositing ||
                harvest.Phase == FarmHarvestState.Step.Captured || harvest.Phase == FarmHarvestState.Step.Rolling ||
                harvest.Phase == FarmHarvestState.Step.Dropping)) return;
            ZNetScene.instance.Destroy(gameObject);
        }
        private void OnDestroy()
        {
            // Stops the repeating heal pass and leaves the shared list.
            CancelInvoke();
            Loaded.Remove(this);
        }
    }

    /// <summary>
    /// Does no work at all: UpdateAI returns false, and the DoIdleSound invocation is cancelled
    /// after base.Awake so that any repeating call it set up stops.
    /// </summary>
    internal sealed class FarmSpiritAI : BaseAI
    {
        public override void Awake()
        {
            base.Awake();
            CancelInvoke(nameof(DoIdleSound));
        }
        public override bool UpdateAI(float dt) { return false; }
    }
}
