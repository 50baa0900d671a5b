/*
 * Lets the local player's wand switch between a command mode and a build mode that uses a Jotunn
 * custom piece table. In command mode a left-click directs or opens a panel for whatever is aimed
 * at; right-click opens the build menu. Start registers the table, subscribes FreeStations to
 * piece registration and installs Harmony patches on Player and Humanoid; if any step throws, Stop
 * undoes what was applied. The static mode moves from Command to Menu in OpenMenu, then to
 * Placement in the SelectedPiece postfix. It returns to Command through Exit, Sync or unequipping
 * the wand. The UpdatePlacement prefix calls Sync every frame, then uses Input to decide whether
 * vanilla placement may run.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.General;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;

namespace Fenvelor.Farming;

internal static class WandBuildMode
{
    /// <summary>
    /// Result of Input: Menu triggers OpenMenu, Command triggers Command, Place lets vanilla
    /// placement run, and None does nothing.
    /// </summary>
    internal enum Click
    {
        None,
        Command,
        Menu,
        Place
    }
    /// <summary>
    /// Command is the resting state; Building is true in the other two modes only while Held holds.
    /// </summary>
    internal enum Mode
    {
        Command,
        Menu,
        Placement
    }

    internal const string TableName = "Fenvelor_WandPieces";
    internal const string Category = "Fenvelor";
    private static Harmony harmony;
    private static PieceTable table;
    private static Mode mode;
    /// <summary>
    /// Frame on which a piece was picked from the menu, or -1 when none; Input ignores clicks on
    /// that frame so the click that chose the piece does not also place it.
    /// </summary>
    private static int selectedFrame = -1;

    internal static bool Building => mode != Mode.Command && Held();

    internal static void Start()
    {
        try
        {
            // Pieces are grouped under the single custom Fenvelor category instead of the vanilla
            // categories.
            PieceManager.Instance.AddPieceTable(new CustomPieceTable(
                TableName,
                new PieceTableConfig { UseCategories = false, UseCustomCategories = true, CustomCategories = [Category] }));
            // Runs once Jotunn has registered pieces, so the table is filled before
            // crafting-station requirements are cleared.
            PieceManager.OnPiecesRegistered += FreeStations;

            harmony = new Harmony("com.calnotro.fenvelor.wandbuild");
            // These prefixes return false to skip the original method while the wand is held;
            // SelectedPiece and Unequipped are postfixes and run after the original.
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement)), new HarmonyMethod(typeof(WandBuildMode), nameof(UpdatePlacement)));
            harmony.Patch(AccessTools.Method(typeof(Player), "PlayerAttackInput"), new HarmonyMethod(typeof(WandBuildMode), nameof(AttackInput)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.IsBlocking)), new HarmonyMethod(typeof(WandBuildMode), nameof(IsBlocking)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetPlaceMode)), new HarmonyMethod(typeof(WandBuildMode), nameof(SetPlaceMode)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetSelectedPiece), [typeof(Vector2Int)]),
                postfix: new HarmonyMethod(typeof(WandBuildMode), nameof(SelectedPiece)));
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem), [typeof(ItemDrop.ItemData), typeof(bool)]),
                postfix: new HarmonyMethod(typeof(WandBuildMode), nameof(Unequipped)));
        }
        catch (Exception ex)
        {
            // Removes any patches applied before the failure, so the game is not left partly
            // patched.
            Stop();
            Jotunn.Logger.LogError("Fenvelor wand controls unavailable: " + ex);
        }
    }

    internal static void Stop()
    {
        // Exit runs first because it needs the cached table to recognise the wand's build tool.
        Exit();
        PieceManager.OnPiecesRegistered -= FreeStations;
        try { harmony?.UnpatchSelf(); }
        catch (Exception ex) { Jotunn.Logger.LogWarning("Wand unpatch failed: " + ex); }
        harmony = null;
        table = null;
    }

    internal static void FreeStations() => FreeStations(Table());
    /// <summary>
    /// Clears the crafting-station requirement on each piece and returns how many were cleared; a
    /// missing table or list gives 0 and null entries are skipped. Three pieces, two with stations,
    /// returns 2.
    /// </summary>
    internal static int FreeStations(PieceTable pieces)
    {
        int outcome = 0;
        if (!pieces || pieces.m_pieces == null) return outcome;
        foreach (GameObject obj in pieces.m_pieces)
        {
            Piece piece = obj ? obj.GetComponent<Piece>() : null;
            if (piece && piece.m_craftingStation) { piece.m_craftingStation = null; outcome++; }
        }
        return outcome;
    }

    internal static PieceTable Table()
    {
        // Cached lazily; the Unity null check also refetches after the table object is destroyed.
        if (!table) table = PieceManager.Instance.GetPieceTable(TableName);
        return table;
    }

    private static bool Held()
    {
        Player player = Player.m_localPlayer;
        // Every patch defers to vanilla unless a living local player has the wand in the right
        // hand.
        return player && !player.IsDead() && FarmCommandWand.IsWand(player.GetRightItem());
    }

    // Prevent vanilla block/secondary attack while the wand is held.
    private static bool AttackInput(Player __instance)
    {
        // Zeroing both queued timers also drops attacks buffered before the wand took over.
        if (__instance != Player.m_localPlayer || !Held()) return true;
        __instance.m_queuedAttackTimer = __instance.m_queuedSecondAttackTimer = 0f;
        return false;
    }

    private static bool IsBlocking(Humanoid __instance, ref bool __result)
    {
        // Only the local player's block state is overridden; other humanoids keep vanilla
        // behaviour.
        if (__instance != Player.m_localPlayer || !Held()) return true;
        __result = false;
        return false;
    }

    private static void SetPlaceMode(Player __instance, ref PieceTable __0)
    {
        // In command mode, a request to use the wand's table is turned into leaving place mode.
        // OpenMenu must set mode to Menu before calling SetPlaceMode for the table to stick.
        if (__instance == Player.m_localPlayer && Held() && __0 == Table() && mode == Mode.Command) __0 = null;
    }

    /// <summary>
    /// Pure decision with no side effects. The menu button wins over attack. Example: mode
    /// Placement, input allowed, menu hidden, piece picked on an earlier frame gives Place. Mode
    /// Menu with the menu hidden and attack pressed gives None.
    /// </summary>
    internal static Click Input(Mode current, bool takeInput, bool menuVisible, bool chooseFrame, bool menuDown, bool commandDown)
    {
        if (!takeInput || menuVisible || chooseFrame) return Click.None;
        if (menuDown) return Click.Menu;
        return current == Mode.Menu ? Click.None : current == Mode.Placement ? Click.Place : commandDown ? Click.Command : Click.None;
    }

    private static bool UpdatePlacement(Player __instance, bool __0)
    {
        if (__instance != Player.m_localPlayer) return true;
        // Sync runs before the Held check, so state is reset even on frames where vanilla handles
        // placement.
        Sync();
        if (!Held()) return true;
        bool menuVisible = Hud.IsPieceSelectionVisible();
        Click click = Input(mode, __0 && !PlayerController.HasInputDelay, menuVisible, selectedFrame == Time.frameCount,
            ZInput.GetButtonDown("BuildMenu") || ZInput.GetButtonDown("JoyBuildMenu"), ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"));
        switch (click)
        {
            case Click.Menu: OpenMenu(); break;
            case Click.Command: Command(__instance); break;
        }
        // Vanilla UpdatePlacement runs only for Place, so in command and menu modes vanilla never
        // sees the clicks.
        return click == Click.Place;
    }

    /// <summary>
    /// Handlers are tried in order and the first that claims the target wins. Selection handlers
    /// get the click before panels, then worker UseItem, then stations and containers. With no
    /// target, a hint is shown.
    /// </summary>
    private static void Command(Player player)
    {
        if (SerpentSelection.WandHandled) return;
        ItemDrop.ItemData wand = player.GetRightItem();
        GameObject target = player.GetHoverObject();
        // Without a hovered object, the serpent aim pick supplies the target.
        if (!target) target = SerpentSelection.Aim(player);
        if (SerpentSelection.Target(target)) return;
        SerpentBody serpent = target ? target.GetComponentInParent<SerpentBody>() : null;
        if (serpent) { SerpentPanel.Open(serpent); return; }
        SerpentDepot serpentDepot = target ? target.GetComponentInParent<SerpentDepot>() : null;
        if (serpentDepot) { SerpentDepotPanel.Open(serpentDepot); return; }
        if (GeneralSelection.Target(target)) return;
        if (HaulerSelection.Target(target)) return;
        if (MiningSelection.Target(target)) return;
        if (Guarding.GuardSelection.Target(target)) return;
        MiningSpirit miningSpirit = target ? target.GetComponentInParent<MiningSpirit>() : null;
        if (miningSpirit) { miningSpirit.UseItem(player, wand); return; }
        MiningPost miningPost = target ? target.GetComponentInParent<MiningPost>() : null;
        if (miningPost) { miningPost.UseItem(player, wand); return; }
        GeneralSpirit generalSpirit = target ? target.GetComponentInParent<GeneralSpirit>() : null;
        if (generalSpirit) { generalSpirit.UseItem(player, wand); return; }
        HaulerSpirit haulerSpirit = target ? target.GetComponentInParent<HaulerSpirit>() : null;
        if (haulerSpirit) { haulerSpirit.UseItem(player, wand); return; }
        FarmSpirit spirit = target ? target.GetComponentInParent<FarmSpirit>() : null;
        if (spirit) { spirit.UseItem(player, wand); return; }
        FarmPost post = target ? target.GetComponentInParent<FarmPost>() : null;
        if (post) { post.UseItem(player, wand); return; }
        // The newer workers and shrines take the wand the same way.
        foreach (Type kind in new[] { typeof(Guarding.GuardSpirit), typeof(Guarding.GuardPost), typeof(Foraging.ForageSpirit), typeof(Foraging.ForagePost), typeof(Fishing.FishingSpirit), typeof(Fishing.FishingPost), typeof(Building.BuilderSpirit), typeof(Building.BuilderPost), typeof(Upkeep.UpkeepSpirit), typeof(Upkeep.UpkeepPost) })
            if (target && target.GetComponentInParent(kind) is Interactable worker) { worker.UseItem(player, wand); return; }
        if (GeneralPanel.OpenStation(target)) return;
        Container container = target ? target.GetComponentInParent<Container>() : null;
        if (container) { container.UseItem(player, wand); return; }
        FarmCommandWand.Say("Aim at a worker or its shrine and left-click to select it. Right-click opens the Fenvelor build menu.");
    }

    internal static void OpenMenu()
    {
        // No-op if the menu is already open or the HUD build UI is missing.
        if (!Held() || !Hud.instance || !Hud.instance.m_buildUi || Hud.IsPieceSelectionVisible()) return;
        PieceTable pieces = Table();
        if (!pieces)
        {
            FarmCommandWand.Say("The Fenvelor build menu isn't available right now.");
            return;
        }
        Player player = Player.m_localPlayer;
        // The wand item carries the piece table so vanilla build UI lists Fenvelor pieces for
        // it.
        player.GetRightItem().m_shared.m_buildPieces = pieces;
        // Pending selections are cancelled so none carries over into build mode.
        FarmCommandWand.Clear();
        HaulerSelection.Cancel();
        GeneralSelection.Cancel();
        SerpentSelection.Cancel();
        MiningSelection.Cancel();
        mode = Mode.Menu;
        // Pushes the last place and remove press times far into the past so vanilla does not treat
        // an earlier press as recent.
        player.m_placePressedTime = player.m_removePressedTime = -9999f;
        // Mode is Menu at this point, so the SetPlaceMode prefix lets the table through.
        player.SetPlaceMode(pieces);
        // Resets the button that opened the menu so it is not read again this frame.
        ConsumeClicks();
        Hud.instance.TogglePieceSelection();
    }

    private static void SelectedPiece(Player __instance)
    {
        // Only a real selection made while the menu is open moves the wand into placement.
        if (__instance != Player.m_localPlayer || !Held() || mode != Mode.Menu || !__instance.GetSelectedPiece()) return;
        mode = Mode.Placement;
        selectedFrame = Time.frameCount;
    }

    private static void ConsumeClicks()
    {
        foreach (string button in new[] { "BuildMenu", "JoyBuildMenu", "Attack", "JoyAttack", "JoyPlace" })
            ZInput.ResetButtonStatus(button);
    }

    internal static void Exit()
    {
        // Mode is always reset, but the player is touched only when the active build tool is this
        // table, so other build tools are left alone.
        mode = Mode.Command;
        selectedFrame = -1;
        Player player = Player.m_localPlayer;
        if (player && table && player.GetBuildTool() == table)
        {
            Hud.HidePieceSelection();
            player.SetPlaceMode(null);
            ConsumeClicks();
        }
    }

    private static void Unequipped(Humanoid __instance, ItemDrop.ItemData __0)
    {
        if (__instance == Player.m_localPlayer && FarmCommandWand.IsWand(__0)) Exit();
    }

    internal static void Sync()
    {
        // Command mode forces the player out of place mode if the wand's table became active
        // anyway.
        if (mode == Mode.Command)
        {
            // Keep Fenvelor pieces unavailable while the wand is in command mode.
            if (Held() && table && Player.m_localPlayer.GetBuildTool() == table)
                Player.m_localPlayer.SetPlaceMode(null);
            return;
        }
        // Dropping the wand or closing the menu without picking calls Exit. If vanilla has already
        // left place mode, only mode is reset, because the HUD and place mode need no cleanup.
        if (!Held()) Exit();
        else if (mode == Mode.Menu && !Hud.IsPieceSelectionVisible()) Exit();
        else if (!Player.m_localPlayer.InPlaceMode()) mode = Mode.Command;
    }
}
