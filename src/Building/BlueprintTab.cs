using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace Fenvelor.Building;

// An extra build-menu tab that lists the blueprint pieces, shown while the measuring rod is the build tool. Where
// the tab can't be added to the menu, the side list is used instead.
internal static class BlueprintTab
{
    internal const string Label = "Blueprints";
    internal const string ButtonName = "Fenvelor Blueprints";

    // One menu at a time: BuildUi.Awake is patched once
    private static BuildUi ui;
    private static GameObject button;
    private static TabHandler.Tab tab;
    private static int index = -1;

    // True once Install made the tab in this menu
    internal static bool Installed => ui && button && tab != null
        && index >= 0;

    // Call once at plugin load: patch the menu before it first wakes, so the tab exists then.
    internal static void Patch(Harmony harmony)
    {
        // Both patches must be in place before the menu first wakes, or that menu never gets the
        // tab.
        harmony.Patch(AccessTools.Method(typeof(BuildUi), "Awake"), postfix: new HarmonyMethod(typeof(BlueprintTab), "Made"));
        harmony.Patch(AccessTools.Method(typeof(BuildUi), "OpenBuildMenu"), prefix: new HarmonyMethod(typeof(BlueprintTab), "Opening"));

        // The menu's other lists leave out the pieces this tab shows, patched last so they see the finished list
        HarmonyMethod without = new HarmonyMethod(typeof(BlueprintTab), "Without") { priority = Priority.Last };
        foreach (Type type in new[] { typeof(ByUsagePieceList), typeof(ByMaterialPieceList), typeof(RecentPieceList), typeof(FavoritePieceList) })
        {
            // Harmony passes the argument at position 2, the result list, as __2 to Without, so
            // each list is filtered after it is filled.
            harmony.Patch(AccessTools.Method(type, "GetAvailablePiecesWithTag"), postfix: without);
        }
    }

    // Forget the built tab
    internal static void Forget()
    {
        ui = null;
        button = null;
        tab = null;
        index = -1;
    }

    // After BuildUi.Awake: add the tab to this menu
    private static void Made(BuildUi __instance)
    {
        try { Add(__instance); }
        catch (Exception e)
        {
            if (button)
            {
                Object.Destroy(button);
            }
            Forget();
            Jotunn.Logger.LogWarning("Blueprints tab unavailable, using the side list: " + e);
        }
    }

    private static void Add(BuildUi menu)
    {
        // Every wake starts from nothing, so a tab left from an earlier menu is never reused.
        Forget();
        List<IPieceList> lists = menu.m_pieceLists;
        TabHandler handler = menu.m_tabHandler;
        RectTransform container = menu.m_tabContainer;

        // A menu without its lists, tabs or tab buttons gets no tab of its own
        if (lists is null || !handler || handler.m_tabs is null || !container || container.childCount == 0)
        {
            return;
        }

        // A clone of the last tab's button, so it needs no sprites and follows the menu's layout rules. When the lists,
        // tabs and buttons don't line up, a mod has rewritten the tabs, and the side list is used instead.
        if (lists.Count != handler.m_tabs.Count || lists.Count != container.childCount)
        {
            Jotunn.Logger.LogWarning("Blueprints tab unavailable, using the side list: the build menu has " + lists.Count
                + " lists, " + handler.m_tabs.Count + " tabs and " + container.childCount + " tab buttons");
            return;
        }
        // The menu has as many buttons as lists, so the clone lands at the child index equal to
        // the new list's index.
        GameObject made = Object.Instantiate(container.GetChild(container.childCount - 1).gameObject, container, false);
        made.name = ButtonName;
        foreach (TMP_Text txt in made.GetComponentsInChildren<TMP_Text>(true))
        {
            txt.text = Label;
        }

        Button btn = made.GetComponent<Button>();
        if (!btn)
        {
            Object.Destroy(made);
            return;
        }

        // Drop the listeners the clone copied from the last tab's button
        btn.onClick = new Button.ButtonClickedEvent();
        // The clone keeps whatever state the last button had, so it is made clickable again.
        btn.interactable = true;

        // Taken before the Add, so with 5 lists the new list, its tab and its button are all at
        // index 5.
        int at = lists.Count;
        lists.Add(new BlueprintPieceList(Label));
        // The tab may be hidden or the menu forgotten by the time of a click, so the click only
        // selects the list while the tab is one of the menu's tabs.
        btn.onClick.AddListener(() => { if (Installed && ui.m_tabHandler.m_tabs.Contains(tab)) { ui.SelectPieceList(at, false); } });
        // Hidden until Opening finds the measuring rod is the build tool.
        made.SetActive(false);

        ui = menu;
        button = made;
        // Not added to the handler here: Show adds and removes it as the tool changes.
        tab = new TabHandler.Tab { m_button = btn };
        index = at;
    }

    // Before the menu opens: show the tab only while the measuring rod is the build tool
    private static void Opening(BuildUi __instance)
    {
        try
        {
            if (!Installed || __instance != ui)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            PieceTable rod = MeasuringRod.Table();
            Show(player && rod && player.GetBuildTool() == rod);
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("Blueprints tab: " + e);
        }
    }

    // Put the tab in the menu's own row, or take it out: an open tab must be one of the menu's tabs, and a hidden
    // one must not stay the current list
    private static void Show(bool on)
    {
        List<TabHandler.Tab> tabs = ui.m_tabHandler.m_tabs;
        if (on)
        {
            if (!tabs.Contains(tab))
            {
                // The tab must land at the same position as its list and button, for example at 5
                // when there are 5 other tabs.
                if (tabs.Count != index)
                {
                    return;    // a mod rewrote the tabs since, so ours no longer lines up with its button
                }
                tabs.Add(tab);
            }
            button.SetActive(true);
            return;
        }
        if (ui.m_currentPieceList == index)
        {
            // Otherwise the menu would open on a list whose tab is gone.
            ui.m_currentPieceList = 0;
        }
        // Removing a tab that isn't there does nothing, so hiding twice is harmless.
        tabs.Remove(tab);
        button.SetActive(false);
    }

    // Take the blueprint pieces back out of every other list
    private static void Without(IList<Piece> __2)
    {
        if (!Installed || __2 is null)
        {
            return;
        }
        // Backwards, so RemoveAt doesn't shift the entries still to be checked.
        for (int i = __2.Count - 1; i >= 0; i--)
        {
            if (__2[i] is Piece piece && piece && Blueprints.IsMenuPiece(piece.gameObject.name))
            {
                __2.RemoveAt(i);
            }
        }
    }

    // The pieces this tab offers: the blueprint pieces only, the saved copies first, then by name
    internal static List<Piece> Ordered(IEnumerable<Piece> available)
    {
        return available.Where(p => p && Blueprints.IsMenuPiece(p.gameObject.name))
            .OrderBy(p => p.gameObject.name == "Fenvelor_BlueprintCopy" ? 0 : 1)
            .ThenBy(p => p.m_name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
    }

    // The tab's list: no tags, and the blueprint pieces of the piece table
    private sealed class BlueprintPieceList : IPieceList
    {
        private readonly string name;

        internal BlueprintPieceList(string name)
        {
            this.name = name;
        }

        public string DisplayName => name;
        public bool ShowTags => false;
        public bool CanCustomizeTags => false;
        public int TagCount => 0;
        public int TagSeparatorIndex => -1;
        public string GetTagDisplayName(int index) => null;
        public int GetTagIdByIndex(int index) => index;
        public void UpdateAvailableTags(PieceTable pieceTable)
        {
        }

        public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
        {
            if (!pieceTable || resultOut is null)
            {
                return;
            }
            // There are no tags, so tagId is ignored and every blueprint piece is listed.
            foreach (Piece piece in Ordered(pieceTable.m_availablePieces))
            {
                resultOut.Add(piece);
            }
        }
    }
}
