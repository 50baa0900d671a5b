/*
 * Lets the local player pick one farm worker with a wand item, either directly or through its
 * shrine, and then click chests to link them to that shrine's storage. Start patches chest use and
 * character hover text, and it registers the item once vanilla prefabs exist. UsePost, Use and
 * SelectRoute all lead into SelectCore, which checks distance, ward access and identity tokens
 * before storing the selection in static fields. ChestUse first offers each chest click to the
 * other selection systems and otherwise submits a link request, whose reply comes back through
 * Assigned. FarmCompanions separately spawns and records a second worker for non-planting posts
 * whose roster allows two.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Farming;

/// <summary>
/// All selection state is static and tied to the local player. Clear resets every selection field
/// together, so a new field that describes the selection has to be reset there as well.
/// </summary>
internal static class FarmCommandWand {
    /// <summary>
    /// IsWand recognises items by comparing their drop prefab's name with this value, so changing
    /// it stops existing wands from being recognised.
    /// </summary>
    internal const string PrefabName = "Fenvelor_CommandWand";

    /// <summary>
    /// True only after SelectRoute asks for a crop post's starter chest. A saved starter link sets
    /// it back to false, so later clicks pick destinations.
    /// </summary>
    internal static bool SelectedSource { get; private set; }
    /// <summary>
    /// Read from the worker's ZDO when it is selected. Assigned ignores replies whose tree flag
    /// differs from this value.
    /// </summary>
    internal static bool SelectedTree { get; private set; }
    internal static bool SelectedAutomatic => selectedAutomatic;
    /// <summary>
    /// Returns the worker only while IsSelected still accepts the stored post. That check can clear
    /// the whole selection as a side effect.
    /// </summary>
    internal static FarmSpirit SelectedSpirit => IsSelected(selected) ? selectedWorker : null;
    static FarmPost selected;
    /// <summary>
    /// The post's identity and the worker's spirit token, together with selectedWorkerId, let
    /// IsSelected and Assigned notice that the post or worker behind the cached references has been
    /// replaced.
    /// </summary>
    static Guid selectedIdentity, selectedWorkerToken;
    static FarmSpirit selectedWorker;
    static ZDOID selectedWorkerId;
    static bool selectedAutomatic;
    static ChestPickCue cue;
    /// <summary>
    /// Deadline in unscaled time, set 120 seconds ahead on selection and pushed forward again by
    /// each Saved or Removed reply.
    /// </summary>
    static float expires;
    /// <summary>
    /// Guid.Empty means a click adds a chest. Any other value is passed to Submit and lets
    /// Candidates keep offering chests even when every slot is used.
    /// </summary>
    static Guid replaceChest;
    static Harmony harmony;
    /// <summary>
    /// Stays at -1 for an ordinary wand selection. SelectRoute sets a slot of 0 or more, and in
    /// that mode a Saved reply ends the whole selection.
    /// </summary>
    static int routeSlot = -1;

    /// <summary>
    /// If either patch throws, Stop unsubscribes Register and removes every patch, so the wand is
    /// never left with only one of its two hooks.
    /// </summary>
    internal static void Start() {
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        try {
            harmony = new Harmony("com.calnotro.fenvelor.wand");
            // The prefix receives UseItem's Humanoid and ItemData arguments by position, which is
            // why ChestUse names them __0 and __1.
            harmony.Patch(AccessTools.Method(typeof(Container), "UseItem",
                new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) }),
                prefix: new HarmonyMethod(typeof(FarmCommandWand), nameof(ChestUse)));
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.GetHoverText)),
                postfix: new HarmonyMethod(typeof(FarmCommandWand), nameof(SpiritHover)));
        } catch (Exception ex) {
            Stop();
            Jotunn.Logger.LogError("Fenvelor command wand disabled: interaction patch failed. " + ex);
        }
    }

    /// <summary>
    /// Unsubscribes itself first so the item is built only once even if the event is raised again.
    /// The clone is based on "BoneFragments", which is why it waits for vanilla prefabs.
    /// </summary>
    static void Register() {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        try {
            var wand = new CustomItem(PrefabName, "BoneFragments", new ItemConfig {
                Name = "Command wand",
                Description = "Gives orders to your workers. Left-click a worker, its shrine or a depot, then click chests to link them (Escape when done). Right-click opens the build menu.",
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Amount = 1,
                Requirements = [
                    new RequirementConfig("Wood", 5, 0),
                    new RequirementConfig("Resin", 2, 0),
                    new RequirementConfig("Flint", 2, 0),
                ],
            });
            ConfigureEquipment(wand.ItemPrefab.GetComponent<ItemDrop>().m_itemData);
            RunicItemVisual.Apply(wand.ItemPrefab, true);
            // A false result is turned into an exception so that the single catch below logs every
            // failure the same way.
            if (!ItemManager.Instance.AddItem(wand))
                throw new InvalidOperationException("Wand registration failed.");
            Jotunn.Logger.LogInfo("Fenvelor command wand registered: worker and post commands, chest links and Fenvelor construction.");
        } catch (Exception ex) { Jotunn.Logger.LogError("Fenvelor command wand registration failed. " + ex); }
    }

    /// <summary>
    /// Turns the item into a one-handed tool that cannot stack, equips instantly and never wears
    /// out. It carries the build piece table from WandBuildMode, and both attacks are replaced with
    /// fresh default Attack objects.
    /// </summary>
    internal static void ConfigureEquipment(ItemDrop.ItemData item) {
        var shared = item.m_shared;
        shared.m_maxStackSize = 1;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
        shared.m_equipDuration = 0f;
        shared.m_useDurability = false;
        shared.m_buildPieces = WandBuildMode.Table();
        shared.m_attack = new Attack();
        shared.m_secondaryAttack = new Attack();
    }

    /// <summary>
    /// Equips the wand if it is not already equipped, so each command click also leaves it in the
    /// player's hand.
    /// </summary>
    static void Hold(Humanoid user, ItemDrop.ItemData item) {
        if (!user.IsItemEquiped(item)) user.EquipItem(item);
    }

    internal static bool IsWand(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab && item.m_dropPrefab.name == PrefabName;

    /// <summary>
    /// A non-planting post makes both this and IsCropPost false. A planting post is expected to
    /// carry a PlantingPost component.
    /// </summary>
    internal static bool IsTreePost(FarmPost post) =>
        post && post.IsPlanting && post.GetComponent<Planting.PlantingPost>().IsTree;
    internal static bool IsCropPost(FarmPost post) =>
        post && post.IsPlanting && !post.GetComponent<Planting.PlantingPost>().IsTree;

    /// <summary>
    /// Returns false for non-wand items, other players or a missing post, so the caller's normal
    /// handling runs. True means the click was consumed, even when it only printed a message.
    /// Clicking the post that is already selected toggles the selection off.
    /// </summary>
    internal static bool UsePost(FarmPost post, Humanoid user, ItemDrop.ItemData item) {
        if (!IsWand(item) || user != Player.m_localPlayer || !user || !post) return false;
        Hold(user, item);
        if (IsSelected(post)) { Clear(); Say("Selection cancelled. A chest you already clicked may still finish linking."); return true; }
        var worker = LinkedSpirit(post);
        string kind = IsTreePost(post) ? "Grovetender" : IsCropPost(post) ? "Seedsower" : "Herdwarden";
        if (!worker) { Say($"No {kind} here yet. Use a {kind} summoning stone on this shrine to summon one."); return true; }
        SelectCore(worker, true);
        return true;
    }

    /// <summary>
    /// Does a linear search of the loaded spirits and returns the first living one whose ZDO
    /// WorkerContext.Linked ties to this post's ZDO. It returns null when the post's view is
    /// missing or invalid, or when no such spirit is loaded.
    /// </summary>
    internal static FarmSpirit LinkedSpirit(FarmPost post) {
        var view = post ? post.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid()) return null;
        var post_owner = view.GetZDO();
        return FarmSpirit.Loaded.Find(s => s && s.View && s.View.IsValid() &&
            WorkerContext.Linked(post_owner, s.View.GetZDO()) && !s.GetComponent<Character>().IsDead());
    }

    /// <summary>
    /// Clicking the worker that is already selected cancels the selection instead of selecting it
    /// again.
    /// </summary>
    internal static bool Use(FarmSpirit worker, Humanoid user, ItemDrop.ItemData item) {
        if (!IsWand(item) || user != Player.m_localPlayer || !user) return false;
        Hold(user, item);
        if (selectedWorker == worker && IsSelected(selected)) {
            Clear();
            Say("Selection cancelled. A chest you already clicked may still finish linking.");
            return true;
        }
        Select(worker);
        return true;
    }

    internal static bool Select(FarmSpirit worker) => SelectCore(worker, false);

    /// <summary>
    /// Cancels every other selection system and the route state first, so only one selection is
    /// ever active. A click on a post allows 8 m from the post (64 = 8²), and a click on a worker
    /// allows 6 m from the worker (36 = 6²). For example, a player 7 m from the worker fails with a
    /// worker click (49 &gt; 36) but passes through its shrine if the shrine is within 8 m.
    /// </summary>
    static bool SelectCore(FarmSpirit worker, bool fromPost) {
        Serpents.SerpentSelection.Cancel();
        Serpents.SerpentMap.ClearSelection();
        General.GeneralSelection.Cancel();
        Hauling.HaulerSelection.Cancel();
        Mining.MiningSelection.Cancel();
        Guarding.GuardSelection.Cancel(); Foraging.ForageSelection.Cancel(); Fishing.FishingSelection.Cancel(); Building.BuilderSelection.Cancel(); Upkeep.UpkeepSelection.Cancel();
        routeSlot = -1;
        replaceChest = Guid.Empty;
        var player = Player.m_localPlayer;
        var post = FarmStorage.PostFor(worker);
        var view = worker ? worker.View : null;
        // Requires a live, non-ghost worker view, readable post settings, a spirit token on the
        // worker, and a network check that this worker still belongs to this post.
        if (!player || player.IsDead() || !post || !view || !view.IsValid() || view.m_ghost ||
            post.ReadSettings() == null || (fromPost ? (post.transform.position - player.transform.position).sqrMagnitude > 64f : (worker.transform.position - player.transform.position).sqrMagnitude > 36f) ||
            !FarmStorage.Identity(view.GetZDO(), "fenvelor.spirit.token", out var workerToken) ||
            !FarmStorageNetwork.WorkerMatches(post.GetComponent<ZNetView>().GetZDO(), view.GetZDO(), workerToken, Planting.PlantTwins.IsTree(view.GetZDO()))) {
            Say("Can't select that worker. Get closer to it and try again.");
            return false;
        }
        if (!FarmSettingsNetwork.HasAccess(post.transform.position, player.GetPlayerID()) || !FarmSettingsNetwork.HasAccess(worker.transform.position, player.GetPlayerID())) {
            Say("A ward you can't use protects this worker or its shrine.");
            return false;
        }
        if (!FarmStorage.Identity(post.GetComponent<ZNetView>().GetZDO(), "fenvelor.identity.v1", out selectedIdentity)) {
            Say("This shrine is still loading. Try again in a moment.");
            return false;
        }
        // Runs before selected is reassigned, so the previous post's boundary preview is hidden
        // rather than left on screen.
        EndCue();
        selected = post;
        selectedWorker = worker;
        selectedWorkerToken = workerToken;
        selectedWorkerId = view.GetZDO().m_uid;
        SelectedSource = false;
        SelectedTree = Planting.PlantTwins.IsTree(view.GetZDO());
        selectedAutomatic = post.IsPlanting;
        expires = Time.unscaledTime + 120f;
        string name = fromPost ? post.GetHoverName() : worker.DisplayName;
        if (post.IsPlanting && !SelectedTree)
            Say(name + " selected. Click a chest to make it the starter chest (seeds and planting supplies), then up to 3 destination chests for the harvest. Click a linked chest again to unlink it. Press Escape when you're done.");
        else
            Say(name + " selected. Click up to 3 chests to link them" + (SelectedTree ? " (saplings come from them, wood goes into them)" : "") + ". They fill in the order you click them. Click a linked chest again to unlink it. Press Escape when you're done.");
        ShowCue(post);
        return true;
    }

    /// <summary>
    /// Shows the post's area first: a planting boundary with outer and inner radius, or a plain
    /// circle for other posts. It then starts a chest cue whose candidate filter re-reads the
    /// settings and links each time it is called, so highlights follow any changes. Crop posts
    /// allow 4 links (one starter plus three destinations), and other posts allow 3.
    /// </summary>
    static void ShowCue(FarmPost post) {
        var settings = post.ReadSettings();
        if (settings == null) return;
        bool tree = IsTreePost(post);
        if (post.IsPlanting) {
            var planting = post.GetComponent<Planting.PlantingPost>();
            var garden = planting.ReadSettings();
            if (garden != null) Planting.PlantingBoundary.Preview(planting, garden.Radius, garden.InnerRadius);
        }
        else FarmBoundary.Preview(post, settings.Radius);
        var center = post.transform.position;
        int capacity = IsCropPost(post) ? 4 : 3;
        cue = ChestPickCue.Show("Fenvelor chest candidates",
            WorkerSelectionVisual.Tint(false, post.IsPlanting, tree), center, 40f,
            () => IsSelected(post),
            () => { var s = post ? post.ReadSettings() : null; return s != null && Links(post, out var links) ? Candidates(center, s.Radius, links, replaceChest != Guid.Empty, capacity) : null; });
    }

    /// <summary>
    /// Handles three storage layouts. Crop posts merge separate source and destination roles, tree
    /// posts read plant storage, and all other posts parse the raw byte array. Returns false when
    /// the view is invalid or any read fails.
    /// </summary>
    internal static bool Links(FarmPost post, out FarmStorageState links) {
        links = null;
        var view = post ? post.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid()) return false;
        if (IsCropPost(post)) {
            if (!Planting.PlantStorage.ReadRole(view.GetZDO(), true, false, out var source) ||
                !Planting.PlantStorage.ReadRole(view.GetZDO(), false, false, out var destination)) return false;
            links = Planting.PlantStorage.Combine(source, destination);
            return true;
        }
        if (!IsTreePost(post)) return FarmStorageState.TryRead(view.GetZDO().GetByteArray("fenvelor.storage.v1"), out links);
        return Planting.PlantStorage.Read(view.GetZDO(), true, out links);
    }

    /// <summary>
    /// Returns null when the links are unknown, or when they are full and the click is not a
    /// replacement. Otherwise it accepts chests inside the radius that either have no storage
    /// identity or are not linked yet. For example, with capacity 3, three links and replacing
    /// false, it returns null. With replacing true, the three linked chests are still excluded.
    /// </summary>
    internal static Predicate<ZDO> Candidates(Vector3 center, float radius, FarmStorageState links, bool replacing, int capacity = 3) {
        if (links == null || (links.Chests.Count >= capacity && !replacing)) return null;
        return z => z != null && FarmStorage.Inside(center, z.GetPosition(), radius) &&
            (!FarmStorage.Identity(z, "fenvelor.storage.identity.v1", out var id) || !links.Chests.Any(l => l.Chest == id));
    }

    /// <summary>
    /// Hides the boundary of whichever post is currently stored in selected, so it must run while
    /// that field still points to the old post.
    /// </summary>
    static void EndCue() {
        if (cue) UnityEngine.Object.Destroy(cue.gameObject);
        cue = null;
        if (!selected) return;
        if (selected.IsPlanting) Planting.PlantingBoundary.Hide(selected.GetComponent<Planting.PlantingPost>());
        else FarmBoundary.Hide(selected);
    }

    /// <summary>
    /// Used from a post's storage menu. It equips any wand found in the inventory, leaves build
    /// mode and selects through the post. routeSlot and replaceChest are set after SelectCore
    /// because SelectCore resets them to -1 and Guid.Empty.
    /// </summary>
    internal static bool SelectRoute(FarmPost post, int slot, Guid replace, bool source = false) {
        var player = Player.m_localPlayer;
        var wand = player ? player.GetInventory().GetAllItems().FirstOrDefault(IsWand) : null;
        if (wand == null) { Say("You need a command wand in your inventory to choose chests."); return false; }
        var worker = LinkedSpirit(post);
        if (!worker) { Say("Summon a " + (IsTreePost(post) ? "Grovetender" : IsCropPost(post) ? "Seedsower" : "Herdwarden") + " at this shrine before choosing its chests."); return false; }
        if (!player.IsItemEquiped(wand)) player.EquipItem(wand);
        WandBuildMode.Exit();
        if (!SelectCore(worker, true)) return false;
        if (IsCropPost(post)) {
            SelectedSource = source;
            selectedAutomatic = false;
        }
        routeSlot = slot;
        replaceChest = replace;
        Say("Now click the " + (IsCropPost(post) ? source ? "starter " : "destination " : "") + "chest with the command wand. Press Escape to cancel.");
        return true;
    }

    /// <summary>
    /// Checks the whole cached selection again on every call: player alive, timer running, post
    /// identity unchanged, worker ZDO and token unchanged. Any failure clears it. It returns true
    /// only when the argument is the stored post, so with a valid selection IsSelected(null)
    /// returns false without clearing anything.
    /// </summary>
    internal static bool IsSelected(FarmPost post) {
        if (!selected || !selectedWorker || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || Time.unscaledTime >= expires || !selected.GetComponent<ZNetView>().IsValid() ||
            selectedWorker.View == null || !selectedWorker.View.IsValid() || selectedWorker.View.GetZDO().m_uid != selectedWorkerId ||
            !FarmStorage.Identity(selected.GetComponent<ZNetView>().GetZDO(), "fenvelor.identity.v1", out var post_identity) || post_identity != selectedIdentity ||
            !FarmStorageNetwork.WorkerMatches(selected.GetComponent<ZNetView>().GetZDO(), selectedWorker.View.GetZDO(), selectedWorkerToken, SelectedTree)) {
            Clear(); return false;
        }
        return selected == post;
    }

    /// <summary>
    /// Returning true lets the normal UseItem run for non-wand items. Returning false skips it, and
    /// __result = true reports the item as used. The other selection systems get the click in turn,
    /// and the first one that claims it wins.
    /// </summary>
    static bool ChestUse(Container __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result) {
        if (!IsWand(__1) || __0 != Player.m_localPlayer || !__0) return true;
        Hold(__0, __1);
        __result = true;
        // Read before the chain runs, so the vault hint is skipped when a general selection was
        // already active before this click.
        bool other = General.GeneralSelection.Active;
        if (Serpents.SerpentSelection.Target(__instance.gameObject) ||
            General.GeneralSelection.Target(__instance.gameObject) ||
            Hauling.HaulerSelection.Chest(__instance) ||
            Mining.MiningSelection.Chest(__instance) ||
            Guarding.GuardSelection.Chest(__instance) || Foraging.ForageSelection.Chest(__instance) || Fishing.FishingSelection.Chest(__instance) || Building.BuilderSelection.Chest(__instance) || Upkeep.UpkeepSelection.Chest(__instance)) {
            if (!other) Vault.VaultHint.Wand(__instance);
            return false;
        }
        if (!IsSelected(selected)) { Say("First click a worker or its shrine with the wand, then click the chest."); return false; }
        if (!FarmStorage.Eligible(__instance)) { Say("Pick a chest you built. Carts, ships and graves can't be linked."); return false; }
        if (!FarmStorageNetwork.Instance) { Say("Chest linking isn't ready yet. Try again in a moment."); return false; }
        // The link result is not known here. It arrives later through Assigned, which is why
        // cancelling can still leave a clicked chest linked.
        FarmStorageNetwork.Instance.Submit(selectedWorker, __instance, SelectedSource, selectedAutomatic, routeSlot, replaceChest);
        Vault.VaultHint.Wand(__instance);
        return false;
    }

    /// <summary>
    /// Replaces hover text for several worker kinds, checked in a fixed order: general, hauler,
    /// miner, then farm spirit. Characters without any of these components keep their original
    /// text. Localize expands $KEY_Use into the bound key name.
    /// </summary>
    static void SpiritHover(Character __instance, ref string __result) {
        var general = __instance.GetComponent<General.GeneralSpirit>();
        if (general) { __result = Localization.instance.Localize("Runekeeper\n[<color=yellow><b>$KEY_Use</b></color>] Manage Runekeeper\n") + PlainStatus.Say(general.WorkStatus); return; }
        var hauler = __instance.GetComponent<Hauling.HaulerSpirit>();
        if (hauler) { __result = Localization.instance.Localize("Haulwright\n[<color=yellow><b>$KEY_Use</b></color>] Manage Haulwright\n") + PlainStatus.Say(hauler.WorkStatus); return; }
        var miner = __instance.GetComponent<Mining.MiningSpirit>();
        if (miner) { __result = Localization.instance.Localize("Orebringer\n[<color=yellow><b>$KEY_Use</b></color>] Open inventory\n") + PlainStatus.Say(miner.WorkStatus) + (Mining.MiningSelection.SelectedSpirit == miner ? "\n<color=yellow>Selected — now click a chest</color>" : ""); return; }
        var spirit = __instance.GetComponent<FarmSpirit>();
        if (!spirit) return;
        var travel = spirit.GetComponent<FarmSpiritTravel>();
        var post = travel ? travel.Post : null;
        // IsSelected here can clear a selection that has expired while the player is only
        // hovering.
        bool selected = post && selectedWorker == spirit && IsSelected(post);
        __result = Localization.instance.Localize(spirit.Label + "\n[<color=yellow><b>$KEY_Use</b></color>] Open inventory\n")
                 + PlainStatus.Say(spirit.PlayerStatus())
                 + (selected ? "\n<color=yellow>Selected — now click a chest</color>" : "");
    }

    static string Place => "shrine";
    static string WorkerWord => selectedWorker ? selectedWorker.Label : "worker";

    /// <summary>
    /// Replies for a different worker, a different token or a different tree flag only report what
    /// happened to the earlier click, through Earlier. A Saved reply in route mode ends the
    /// selection. In normal mode it keeps the selection open and resets the timer, and after a
    /// starter chest it switches to destination picks.
    /// </summary>
    internal static void Assigned(FarmStorageNetwork.Outcome outcome, bool source = false, bool tree = false, ZDOID worker = default, Guid token = default) {
        if (worker != ZDOID.None && (worker != selectedWorkerId || token != selectedWorkerToken)) {
            Say(Earlier(outcome));
            return;
        }
        if (SelectedTree != tree) {
            Say(Earlier(outcome));
            return;
        }
        switch (outcome) {
            case FarmStorageNetwork.Outcome.Saved: {
                // Place is read before Clear runs, and the selection ends because a route pick
                // links exactly one chest.
                if (routeSlot >= 0) { var place = Place; Clear(); Say("Chest linked. Open the " + place + " to see the chest order."); break; }
                routeSlot = -1; replaceChest = Guid.Empty; expires = Time.unscaledTime + 120f;
                // Once the starter is saved, further clicks target destination chests and are
                // submitted as automatic.
                if (source) { SelectedSource = false; selectedAutomatic = true; }
                Say(source ? "Starter chest linked. Now click up to 3 destination chests for the harvest, or press Escape when you're done."
                    : "Chest linked. Click another chest to add it (up to 3), or press Escape when you're done.");
                break;
            }
            case FarmStorageNetwork.Outcome.Removed:
                expires = Time.unscaledTime + 120f;
                Say(source ? "Starter chest unlinked. The Seedsowers won't start new work until you click a new starter chest."
                    : "Chest unlinked. Anything the " + WorkerWord + " is carrying goes to its other linked chests.");
                break;
            case FarmStorageNetwork.Outcome.MissingSource:
                Say("Link a starter chest first: click the Seedsower shrine with the wand, then click a chest. You can also use Assign in its Storage tab.");
                break;
            case FarmStorageNetwork.Outcome.Full:
                Say(source ? "This shrine already has a starter chest. Unlink it first, or use Replace in its Storage tab."
                    : "All 3 chest slots are used. Click a linked chest to unlink it, or remove a missing chest in the " + Place + "'s menu.");
                break;
            case FarmStorageNetwork.Outcome.RoleConflict:
                Say("This chest is already linked for the other job. A chest can't be both the starter and a destination, so unlink it first."); break;
            case FarmStorageNetwork.Outcome.TransferPending:
                Say("The " + WorkerWord + " is still moving items into this chest. Wait a moment, then try again."); break;
            case FarmStorageNetwork.Outcome.Conflict: Say("The chest links changed while you were clicking. Click the chest again."); break;
            case FarmStorageNetwork.Outcome.InvalidChest: Say("This can't be linked. Pick a chest you built."); break;
            case FarmStorageNetwork.Outcome.OutsideRadius: Say("This chest is outside the " + Place + "'s area. Move it inside, make the area bigger, or pick another chest."); break;
            case FarmStorageNetwork.Outcome.Denied: Say("You don't have access. Check the wards near the chest and the " + Place + "."); break;
            case FarmStorageNetwork.Outcome.TooFar: Say("Too far away. Stand within 6 m of the chest (or of the " + Place + ", to unlink) and try again."); break;
            default: Say("That didn't go through. Stay nearby and click the same chest again."); break;
        }
    }

    /// <summary>
    /// Turns a reply that no longer matches the current selection into a short note about the
    /// earlier click.
    /// </summary>
    static string Earlier(FarmStorageNetwork.Outcome outcome) => outcome switch {
        FarmStorageNetwork.Outcome.Removed => "An earlier chest click unlinked that chest.",
        FarmStorageNetwork.Outcome.Saved => "An earlier chest click was saved.",
        _ => "An earlier chest click was not saved.",
    };

    /// <summary>
    /// True only while Say is showing its message. The finally block resets it even if Message
    /// throws.
    /// </summary>
    internal static bool Saying { get; private set; }

    internal static void Say(string text) {
        if (!Player.m_localPlayer) return;
        Saying = true;
        try { Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }
        finally { Saying = false; }
    }

    /// <summary>
    /// While the wand is held, only Escape cancels. A call with wandHeld false clears any stored
    /// selection. The route flag and validity are read before Clear resets them, and a message
    /// appears only if the selection was still valid.
    /// </summary>
    internal static void CancelOnInput(bool wandHeld) {
        if (!selected || (wandHeld && !Input.GetKeyDown(KeyCode.Escape))) return;
        bool route = routeSlot >= 0;
        bool active = IsSelected(selected);
        Clear();
        if (active) Say(route ? "Chest selection cancelled." : "Worker selection cancelled.");
    }

    /// <summary>
    /// EndCue runs before selected is nulled, so the boundary of the right post gets hidden.
    /// </summary>
    internal static void Clear() {
        EndCue();
        routeSlot = -1;
        replaceChest = Guid.Empty;
        selected = null;
        selectedIdentity = selectedWorkerToken = Guid.Empty; selectedWorker = null; selectedWorkerId = ZDOID.None; SelectedTree = SelectedSource = selectedAutomatic = false; expires = 0f;
    }

    /// <summary>
    /// Safe to call after a failed Start, because harmony may be null and the ?. operator skips it.
    /// </summary>
    internal static void Stop() {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        harmony?.UnpatchSelf(); harmony = null; Clear();
    }
}

/// <summary>
/// Gives a non-planting post whose roster allows two workers a second worker in slot 1, and records
/// GrantedKey so this happens once per grant.
/// </summary>
internal static class FarmCompanions {
    internal const string GrantedKey = "fenvelor.farm.companion.granted.v1";

    /// <summary>
    /// Applies TreeToken twice to slot 0's request. The result is deterministic, so every run on
    /// the same post derives the same companion token.
    /// </summary>
    internal static Guid Token(Guid first) =>
        Planting.PlantTwins.TreeToken(Planting.PlantTwins.TreeToken(first));

    /// <summary>
    /// True for a non-planting post with capacity 2, no grant recorded yet and exactly one living
    /// worker.
    /// </summary>
    internal static bool Joining(ZDO post) =>
        post != null && !WorkerContext.IsPlanting(post) && FarmRoster.Capacity(post) == 2 &&
        !post.GetBool(GrantedKey, false) && FarmRoster.Living(post) == 1;

    /// <summary>
    /// Acts only on the owner of the post's ZDO, and it needs both a readable roster and a farm
    /// identity.
    /// </summary>
    internal static void Ensure(FarmPost component) {
        if (!component || component.IsPlanting || !component.IsOwner || !ZNet.instance || !ZNetScene.instance) return;
        var post = component.GetComponent<ZNetView>().GetZDO();
        if (!FarmRoster.Read(post, out var roster) ||
            !FarmStorage.Identity(post, "fenvelor.identity.v1", out var farm)) return;
        // Dropping below capacity 2 clears the flag, so a companion can be granted again if the
        // capacity returns.
        if (FarmRoster.Capacity(post) < 2) {
            if (post.GetBool(GrantedKey)) post.Set(GrantedKey, false);
            return;
        }
        if (post.GetBool(GrantedKey)) return;
        var spouse = FarmRoster.Worker(post, roster, 0);
        // Slot 0's worker must exist and have health above 0, where a missing value counts as 60.
        // The 40 m census must be Ready, or the method returns and tries again on a later call.
        if (spouse == null || spouse.GetFloat(ZDOVars.s_health, 60f) <= 0f ||
            FarmCensus.Collect(post.GetPosition(), 40f, out var instances) != FarmCensus.State.Ready) return;
        var state = roster.Slots[1];
        var partner = FarmRoster.Worker(post, roster, 1);
        // A living partner already in slot 1 only needs the flag to be recorded.
        if (partner != null && partner.GetFloat(ZDOVars.s_health, 60f) > 0f) { post.Set(GrantedKey, true); return; }
        bool resume = state.Status == FarmSpiritState.Stage.Reserved;
        // Picks the token that identifies the companion. A Reserved slot reuses its saved request
        // so a retried spawn matches the earlier one. An Empty slot derives the token from slot
        // 0's request, so every run computes the same value. Any other status gets a fresh Guid.
        var token = resume ? state.Request : state.Status == FarmSpiritState.Stage.Empty ? Token(roster.Slots[0].Request) : Guid.NewGuid();
        string prefab = "Fenvelor_Spirit";
        // Searches the census for spirits of this prefab carrying both the token and the farm
        // identity. More than one match is ambiguous, so nothing is changed.
        var matching = instances.Where(z => z != null && z.IsValid() && z.GetPrefab() == prefab.GetStableHashCode() && z.GetString("fenvelor.spirit.token") == token.ToString("N") && z.GetString("fenvelor.spirit.farm") == farm.ToString("N")).ToArray();
        if (matching.Length > 1) return;
        var source = new FarmSpiritState { Request = token, Player = roster.Slots[0].Player, Status = FarmSpiritState.Stage.Summoned };
        // Exactly one match is adopted into slot 1 instead of spawning another spirit.
        if (matching.Length == 1) { FarmRoster.Write(post, 1, source, matching[0].m_uid); post.Set(GrantedKey, true); return; }
        // A Reserved slot with no match is left as it is. Nothing spawns unless slot 1 is vacant.
        if (resume || !FarmRoster.Vacant(post, roster, 1)) return;
        var prefabAsset = ZNetScene.instance.GetPrefab(prefab);
        if (!prefabAsset) return;
        // The reservation is written before spawning, with Until set to DateTime.MaxValue ticks.
        // If creation throws, the reservation stays and later runs take the resume path.
        FarmRoster.Write(post, 1, new FarmSpiritState { Request = token, Player = source.Player, Status = FarmSpiritState.Stage.Reserved, Until = DateTime.MaxValue.Ticks }, ZDOID.None);
        try {
            // Spawns 1.1 m to the post's left and 1.2 m above it, facing the same way as the post.
            var at = component.transform.position - component.transform.right * 1.1f + Vector3.up * 1.2f;
            var companion = UnityEngine.Object.Instantiate(prefabAsset, at, component.transform.rotation);
            var view = companion.GetComponent<ZNetView>();
            var character = companion.GetComponent<Character>();
            // Any missing or unowned view or character sends control to the catch, which keeps the
            // reservation.
            if (!view || !view.IsValid() || !view.IsOwner() || !character) throw new InvalidOperationException("Companion creation outcome unavailable");
            var zdo = view.GetZDO();
            zdo.Set("fenvelor.spirit.farm", farm.ToString("N"));
            zdo.Set("fenvelor.spirit.token", token.ToString("N"));
            zdo.Set("fenvelor.spirit.anchor", post.GetPosition());
            character.SetTamed(true);
            character.SetMaxHealth(60f); character.SetHealth(60f);
            // Replaces the reservation with the Summoned state and the new spirit's id, then
            // records the grant.
            FarmRoster.Write(post, 1, source, zdo.m_uid);
            post.Set(GrantedKey, true);
            Jotunn.Logger.LogInfo("Fenvelor farm companion joined " + farm + "; token=" + token);
        } catch (Exception e) {
            Jotunn.Logger.LogError("Farm companion creation paused; saved reservation retained: " + e);
        }
    }
}
