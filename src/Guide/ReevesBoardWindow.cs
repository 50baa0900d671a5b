using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using Fenvelor.General;
using UnityEngine;
using UnityEngine.UI;
using static Fenvelor.Hauling.HaulerUI;
using Object = UnityEngine.Object;

namespace Fenvelor.Guide
{
    // The Reeve's board window.
    //
    // Needs you lists every worker that needs you, a card each, nearest
    // first. All workers lists every worker under a header for its kind, with
    // one group open at a time.
    internal sealed class ReevesBoardWindow : MonoBehaviour
    {
        // The window, and its two lists.
        internal const float Width = 700f;
        internal const float Height = 560f;

        internal const float TitleY = 238f;
        internal const float TabY = 196f;

        // Both lists start from the same middle and the same measure. 370
        // pixels is room for five cards; All workers stretches it when its
        // open group needs more.
        internal const float ListY = -20f;
        internal const float ListHeight = 370f;
        internal const float ListWidth = 640f;

        internal const float CloseY = -245f;

        // Needs you. Five cards fit; past that the fifth place says how many
        // are behind it.
        internal const float CardTop = 124f;
        internal const float CardPitch = 72f;
        internal const float CardHeight = 64f;
        internal const float CardWidth = 620f;
        internal const int MaxCards = 5;

        // All workers. A header a row tall, and the members of whatever is
        // open under it, a row each.
        internal const float HeaderPitch = 32f;
        internal const float HeaderHeight = 28f;
        internal const float RowPitch = 34f;
        internal const float RowHeight = 30f;
        internal const float RowWidth = 600f;

        // The members of the open group that fit. Past that the group ends
        // with how many are behind it.
        internal const int MaxRows = 5;

        internal static readonly string[] TabNames = { "Needs you", "All workers" };

        // Amber is the only colour that means needs you.
        internal static readonly Color Green = new(0.45f, 0.8f, 0.4f);
        internal static readonly Color Grey = new(0.62f, 0.62f, 0.62f);
        internal static readonly Color Amber = GeneralPanel.Outlined;

        // What Needs you says when nothing needs the player.
        internal const string NothingText = "Nothing needs you right now.";

        private static ReevesBoardWindow active;
        private static Sprite disc;

        private ReevesBoard board;

        private readonly Button[] tabs = new Button[2];
        private GameObject body;
        private RectTransform title;

        // What the list is drawn into, and how tall that is. The window's own
        // numbers stay exactly as they were; the list is what stretches.
        private RectTransform list;
        private float listY = ListY;
        private float listHeight = ListHeight;
        private RectTransform close;
        private int tab;

        // drawn is the whole page as Signature() saw it, so a redraw is only
        // paid for when something actually moved. next is the moment the next
        // look is allowed, which keeps it to twice a second rather than every
        // frame.
        //
        // openKind is the group on the All workers page that is open, and it
        // goes when the window does.
        private int? openKind;
        private string drawn;
        private float next;
        private float nextAsk;
        private bool warned;

        internal static bool Visible
        {
            get { return active && active.isActiveAndEnabled; }
        }

        internal static void Close()
        {
            if (active) Object.DestroyImmediate(active.gameObject);
        }

        internal static void Open(ReevesBoard board)
        {
            if (!board || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;

            // Destroyed immediately, so the old window's OnDestroy, with its HaulerInput.Refresh,
            // runs before Capture below and before active points at the new window.
            Close();

            GameObject obj = Root("Fenvelor Reeve's board", Width, Height);
            active = obj.AddComponent<ReevesBoardWindow>();
            active.board = board;

            Hauling.HaulerInput.Capture();

            try
            {
                active.Build();
            }
            catch
            {
                // DestroyImmediate runs OnDestroy as well, so HaulerInput.Refresh still follows
                // the Capture above.
                Object.DestroyImmediate(obj);
                active = null;
                throw;
            }
        }

        private void Build()
        {
            title = Label(transform, "Reeve's board", -110f, TitleY, 400f, 40f, 26).rectTransform;

            for (int i = 0; i < TabNames.Length; i++)
            {
                // Copied each pass so each button opens its own page rather than the loop's final
                // i. The two tabs sit at -81 and 81.
                int page = i;
                tabs[i] = Hauling.HaulerUI.Button(
                    transform, TabNames[i],
                    (i - 0.5f) * 162f,
                    TabY,
                    150f,
                    () => Show(page),
                    RowHeight);
            }

            // The list is the one thing in here that can get bigger. Layout
            // stretches the window around it and keeps the title and tabs
            // where they were.
            list = Rect(transform, "List", 0f, ListY, ListWidth, ListHeight,
                GeneralPanel.ListColor);

            close = (RectTransform)Hauling.HaulerUI.Button(transform, "Close", 0f, CloseY, 132f,
                () => Object.Destroy(gameObject), 38f).transform;

            // One look at the directory before anything is drawn, so the
            // window is about the whole village and not only about the shrines
            // this client happened to have loaded when it opened.
            WorkerDirectory.Instance?.Ask();
            nextAsk = Time.unscaledTime + 5f;

            Show(0);
        }

        // The window's height that fits a list this tall, and how far it
        // slides to do so.
        private void Layout(float height)
        {
            // The scale and position are only worked out when the height changes. The first
            // Layout(ListHeight) does nothing, since the fields start at the base values.
            if (Mathf.Approximately(height, listHeight)) return;

            listHeight = height;

            float windowHeight = WindowHeight(height);

            // Everything above the list stays put as the list grows, so the
            // window grows downwards and moves to keep its top in place.
            float half = windowHeight * 0.5f;
            float listTop = LayoutGap;
            // The list's top sits 115 below the window's top (280 - 165 in the base layout), so
            // listY = half - 115 - height/2. That always works out to ListY: for a 470 list, half
            // is 330 and listY is 330 - 115 - 235 = -20.
            listY = half - (listTop - ListY - ListHeight * 0.5f) - height * 0.5f;

            RectTransform rt = (RectTransform)transform;

            // The whole window comes down to fit the screen, not only the
            // list. Clamping the list instead would put Close somewhere no
            // one can reach it. It is never allowed to go bigger than the
            // window's own scale, so on a screen that fits the window it does
            // nothing at all.
            float fit = Mathf.Min(1f, Mathf.Min(Screen.width / (Width + 40f),
                Screen.height / (2f * windowHeight - Height + 40f)));
            transform.localScale = Vector3.one * fit;

            rt.sizeDelta = new Vector2(Width, windowHeight);
            // Moving the centre by LayoutGap - half keeps the top at LayoutGap times fit. A
            // 660-tall window moves down 50.
            rt.anchoredPosition = new Vector2(0f, (listTop - half) * fit);

            // Title, tabs and Close keep their base distances from the edges: 42 and 84 from the
            // top, 35 from the bottom.
            title.anchoredPosition = new Vector2(title.anchoredPosition.x,
                half - (listTop - TitleY));
            foreach (Button button in tabs)
            {
                RectTransform t = (RectTransform)button.transform;
                t.anchoredPosition = new Vector2(t.anchoredPosition.x,
                    half - (listTop - TabY));
            }

            list.sizeDelta = new Vector2(ListWidth, height);
            list.anchoredPosition = new Vector2(0f, listY);

            close.anchoredPosition = new Vector2(0f, -half + (listTop + CloseY));
        }

        // The window's height to give that list. Kept a function of the
        // list's height alone so no one else has to know what else is in the
        // window.
        internal static float WindowHeight(float list)
        {
            return Height + list - ListHeight;
        }

        // How far above the screen's middle the top of the window is kept.
        private const float LayoutGap = 280f;

        private void Show(int page)
        {
            tab = page;

            for (int i = 0; i < tabs.Length; i++)
            {
                ((Graphic)tabs[i].GetComponent<Image>()).color =
                    i == tab ? TabColor : Color.white;

                Outline edge = tabs[i].GetComponent<Outline>();
                if (!edge) edge = tabs[i].gameObject.AddComponent<Outline>();

                edge.effectColor = Amber;
                edge.effectDistance = new Vector2(2f, -2f);
                edge.enabled = i == tab;
            }

            // Draw now rather than up to half a second from now, which would
            // leave the wrong page under a tab that has just been clicked.
            next = 0f;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;

            // The window closes when the player dies, the board goes, the
            // player walks more than eight metres from it or presses Escape.
            if (!player || player.IsDead() || !board || !board.View ||
                !board.View.IsValid() ||
                (player.transform.position - board.transform.position).sqrMagnitude >
                64f ||
                UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                Object.Destroy(gameObject);
                return;
            }

            // Workers change without anyone pressing anything here, so the
            // directory is asked again every five seconds while the window is
            // open.
            if (Time.unscaledTime >= nextAsk)
            {
                nextAsk = Time.unscaledTime + 5f;
                WorkerDirectory.Instance?.Ask();
            }

            if (Time.unscaledTime < next) return;

            next = Time.unscaledTime + 0.5f;
            if (Signature() != drawn) Redraw();
        }

        // What is on the page, for noticing a change without diffing.
        private string Signature()
        {
            WorkerDirectory d = WorkerDirectory.Instance;
            return tab + "|" + openKind + "|" + (d
                ? d.Known + "|" + d.Unanswered + "|" + d.Needs + "|" +
                  RuntimeHelpers.GetHashCode(d.Rows)
                : "none");
        }

        private void Redraw()
        {
            // Set before drawing, so a page that throws is not retried every half second, only
            // once the signature changes. warned keeps it to one warning per window.
            drawn = Signature();
            WorkerDirectory d = WorkerDirectory.Instance;

            // The count is the number of workers, not of requests. 0 when
            // everything is settled, and then the word says it.
            tabs[0].GetComponentInChildren<Text>().text =
                TabLabel(d && d.Known ? d.Needs : 0);

            // Destroyed at once so the old page is gone before the new one is built. Destroy would
            // leave both under the window until the end of the frame.
            if (body) Object.DestroyImmediate(body);
            body = new GameObject("Board page", typeof(RectTransform));
            body.transform.SetParent(transform, false);

            try
            {
                string empty = EmptyText(
                    d && d.Known,
                    d && d.Unanswered,
                    d ? d.Total : 0);

                // Needs you and the messages always use the base list, which shrinks it back after
                // All workers stretched it. All workers sizes itself in DrawAll.
                if (empty != null || tab == 0) Layout(ListHeight);

                if (empty != null)
                    Centre(empty, 0f, 18f, Hauling.HaulerPanel.Dim);
                else if (tab == 0)
                    DrawNeeds(d);
                else
                    DrawAll(d);
            }
            catch (Exception ex)
            {
                if (warned) return;
                warned = true;
                Jotunn.Logger.LogWarning(
                    "Fenvelor Reeve's board page failed: " + ex);
            }
        }

        internal static string TabLabel(int needs)
        {
            return needs > 0 ? TabNames[0] + " (" + needs + ")" : TabNames[0];
        }

        // What an empty page should say instead. Between opening the window
        // and the answer arriving nobody knows whether the village is empty
        // or whether it has just not answered, and those are two different
        // pieces of advice. Null means there is something to draw.
        internal static string EmptyText(bool known, bool unanswered, int total)
        {
            // Known is checked first, so an answer with no workers gives the build advice whatever
            // Unanswered says.
            if (known)
                return total != 0
                    ? null
                    : "No workers yet. Build a shrine from the command wand's build menu.";

            return unanswered
                ? "No answer from the server yet. Close the board and open it again."
                : "Checking…";
        }

        private void DrawNeeds(WorkerDirectory d)
        {
            Vector3 viewer = Player.m_localPlayer.transform.position;

            // Every worker that needs you, a card each, nearest first.
            List<WorkerDirectory.Row> needs = d.Rows
                .Where(r => r.NeedsYou)
                .OrderBy(r => (r.Position - viewer).sqrMagnitude)
                .ToList();

            if (needs.Count == 0)
            {
                Dot(body.transform, 0f, 40f, 24f, Green);
                Centre(NothingText, 0f, 0f, Color.white, 20);
                return;
            }

            int shown = CardsShown(needs.Count);
            // Card centres run 124, 52, -20, -92, -164, all inside the base list, which spans -205
            // to 165.
            for (int i = 0; i < shown; i++)
                Card(needs[i], CardTop - i * CardPitch, viewer);

            if (shown < needs.Count)
                Centre(MoreText(needs.Count - shown), 0f,
                    CardTop - shown * CardPitch, Hauling.HaulerPanel.Dim, 15);
        }

        // Past MaxCards the last card's place says how many more there are
        // instead of quietly hiding them.
        internal static int CardsShown(int needs)
        {
            // Past five it shows four cards and gives the fifth place to the count. Seven needs
            // show four cards and "3 more"; exactly five show all five.
            return needs > MaxCards ? MaxCards - 1 : needs;
        }

        // How many workers are behind the cards, and where to find them.
        internal static string MoreText(int more)
        {
            return (more == 1 ? "1 more" : more + " more") + " — see All workers";
        }

        private void Card(WorkerDirectory.Row r, float y, Vector3 viewer)
        {
            RectTransform card = Rect(body.transform, "Card", 0f, y,
                CardWidth, CardHeight, GeneralPanel.RowColor);

            // A thin edge round the card.
            Outline edge = card.gameObject.AddComponent<Outline>();
            edge.effectColor = GeneralPanel.RowEdge;
            edge.effectDistance = new Vector2(1f, -1f);

            // An amber strip down the card's left edge, which says these
            // workers want something without needing them to be read.
            Rect(card, "Stripe", -307f, 0f, 6f, CardHeight, Amber);

            // The kind's icon on a dark slot.
            Rect(card, "Slot", -270f, 0f, 46f, 46f,
                new Color(0.07f, 0.07f, 0.08f, 0.95f));
            Icon(card, KindIcon((LecternCatalog.Kind)r.Kind), -270f, 0f);

            // What it is, where it is, and what it wants, at fixed positions.
            const float left = -236f;

            Text title = Left(card, Title(r), left, 13f, 250f, 18, 26f);
            title.fontStyle = FontStyle.Bold;
            Fit(title, 13);

            Text where = Label(card, Place(r, viewer), 90f, 13f, 260f, 26f, 14);
            where.alignment = TextAnchor.MiddleRight;
            where.color = Hauling.HaulerPanel.Dim;
            Fit(where, 11);

            // The status and what to do about it, in amber.
            Text detail = Left(card, r.Status + ". " + r.Do, left, -14f, 470f, 15, 26f);
            detail.color = Amber;
            Fit(detail, 11);

            WorkerDirectory.Row row = r;
            Hauling.HaulerUI.Button(card, "Map", 265f, 0f, CardHeight,
                () => Map(row), RowHeight);
        }

        private void DrawAll(WorkerDirectory d)
        {
            Vector3 viewer = Player.m_localPlayer.transform.position;

            // Every kind that has a worker gets a header, and one group is
            // open at a time. The open group lists its members, those that
            // need you first and then nearest first.
            List<int> kinds = Enumerable.Range(0, 12)
                .Where(k => d.Rows.Any(r => r.Kind == k))
                .ToList();

            // Until a header is clicked, the open group follows the data. After a click openKind
            // holds it, and -1 keeps every group closed, since no kind matches it.
            int open = openKind ?? OpenKind(d.Rows, kinds);
            int members = d.Rows.Count(r => r.Kind == open);
            int shown = RowsShown(members);
            // The extra line is the "more" line. Six kinds with an eight-member open group show
            // four rows plus that line: 8 + 6*32 + 5*34 + 4 = 374, so the list grows past 370.
            Layout(ListNeed(kinds.Count, shown + (shown < members ? 1 : 0)));

            // Starts at the centre of the first header: the list's top, 4 of padding, then half of
            // HeaderHeight.
            float y = listY + listHeight * 0.5f - 4f - 14f;
            foreach (int kind in kinds)
            {
                List<WorkerDirectory.Row> rows = d.Rows
                    .Where(r => r.Kind == kind)
                    .OrderByDescending(r => r.NeedsYou)
                    .ThenBy(r => (r.Position - viewer).sqrMagnitude)
                    .ToList();

                Component header = LecternRow.Add(body.transform, y, CardWidth, HeaderHeight, false,
                    () =>
                    {
                        // open is the group as drawn, so clicking the open header closes every
                        // group rather than falling back to the automatic choice. openKind is in
                        // the signature, so the redraw forced by next = 0 sees the change.
                        openKind = open == kind ? -1 : kind;
                        next = 0f;
                    });

                Text arrow = Left(header.transform, "›", -300f, 1f, 16f, 20, RowHeight);
                arrow.alignment = TextAnchor.MiddleCenter;
                if (kind == open)
                    arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, -90f);

                Left(header.transform, GroupName((LecternCatalog.Kind)kind), -280f, 0f, 300f, 17, RowHeight)
                    .fontStyle = FontStyle.Bold;
                Summary(header.transform, rows);
                y -= HeaderPitch;

                if (kind != open) continue;

                int count = RowsShown(rows.Count);
                for (int i = 0; i < count; i++)
                {
                    WorkerRow(rows[i], y - 1f, viewer);
                    y -= RowPitch;
                }

                if (count < rows.Count)
                {
                    Centre((rows.Count - count) + " more further away", 0f, y - 1f,
                        Hauling.HaulerPanel.Dim, 14);
                    y -= RowPitch;
                }

                // Only an open group gets these 4, matching the 4 ListNeed adds when there are
                // lines.
                y -= 4f;
            }
        }

        // The first group that needs somebody, and the first one otherwise.
        // -1 when there is none.
        internal static int OpenKind(List<WorkerDirectory.Row> rows, List<int> kinds)
        {
            foreach (int kind in kinds)
                if (rows.Any(r => r.Kind == kind && r.NeedsYou)) return kind;

            return kinds.Count > 0 ? kinds[0] : -1;
        }

        // How many of a group's members get a row. Past MaxRows the last
        // row's place says how many more there are.
        internal static int RowsShown(int members)
        {
            // Eight members show four rows and "4 more further away"; exactly five show all five.
            return members > MaxRows ? MaxRows - 1 : members;
        }

        // How tall the list has to be to show every header and the open
        // group's lines, and never shorter than the list's own height.
        internal static float ListNeed(int kinds, int lines)
        {
            // Of the 8, the first 4 is the padding DrawAll starts below. The 4 after the lines is
            // the gap below an open group.
            return Math.Max(ListHeight,
                8f + kinds * HeaderPitch + (lines > 0 ? lines * RowPitch + 4f : 0f));
        }

        // The header's label: the kind's own name, plural for serpents.
        internal static string GroupName(LecternCatalog.Kind kind)
        {
            return kind == LecternCatalog.Kind.Serpent
                ? "Serpents"
                : kind.ToString();
        }

        // How many need somebody, how many are idle and how many are busy,
        // beside the group name. A state with nobody in it is left out.
        private static void Summary(Transform header, List<WorkerDirectory.Row> rows)
        {
            // Bands go right to left from 290, 64 apart. Each has its count right-aligned ending
            // at x and its dot at x - 42. An empty band is skipped, so the rest close up towards
            // the right.
            float x = 570f - 280f;
            foreach (var band in new[]
            {
                (WorkerAttention.State.NeedsYou, Amber),
                (WorkerAttention.State.Idle, Grey),
                (WorkerAttention.State.Working, Green),
            })
            {
                int count = rows.Count(r => r.State == (int)band.Item1);
                if (count == 0) continue;

                Text n = Label(header, count.ToString(), x - 15f, 0f, RowHeight, RowHeight, 16);
                n.alignment = TextAnchor.MiddleRight;
                Dot(header, x - 42f, 0f, 14f, band.Item2);
                x -= 64f;
            }
        }

        private void WorkerRow(WorkerDirectory.Row r, float y, Vector3 viewer)
        {
            RectTransform row = Rect(body.transform, "Worker", 0f, y, RowWidth, RowHeight,
                GeneralPanel.RowColor);

            Dot(row, -282f, 0f, 14f, StateColor(r.State));

            Fit(Left(row, RowPlace(r, viewer), -290f + 24f, 0f, 232f, 14, RowHeight), 11);

            // Living against capacity, for every kind but serpents.
            if (r.Kind != (int)LecternCatalog.Kind.Serpent)
            {
                Text amounts = Left(row, r.Living + "/" + r.Capacity, -282f + 254f, 0f, 40f, 14, RowHeight);
                amounts.color = Hauling.HaulerPanel.Dim;
            }

            // The worker's own status line.
            Text status = Left(row, r.Status, 18f, 0f, 204f, 14, RowHeight);
            Fit(status, 11);
            status.color = r.NeedsYou ? Amber : r.State == (int)WorkerAttention.State.Working ? Color.white : Hauling.HaulerPanel.Dim;

            WorkerDirectory.Row target = r;
            Hauling.HaulerUI.Button(row, "Map", 262f, 0f, CardHeight, () => Map(target), HeaderHeight - 2f);
        }

        // The lamp's own three colours.
        internal static Color StateColor(int state)
        {
            // Any state but NeedsYou and Working, Idle included, is grey.
            return state == (int)WorkerAttention.State.NeedsYou
                ? Amber
                : state == (int)WorkerAttention.State.Working ? Green : Grey;
        }

        // What a row calls the worker. For a serpent, its name; for a
        // Runekeeper, the station it stands at.
        internal static string Title(WorkerDirectory.Row r)
        {
            switch ((LecternCatalog.Kind)r.Kind)
            {
                case LecternCatalog.Kind.Serpent:
                    return string.IsNullOrEmpty(r.Name) ? "Sea serpent" : r.Name;
                case LecternCatalog.Kind.Runekeeper:
                    return "Runekeeper at " + StationName(r.Station);
            }

            return LecternCatalog.KindName((LecternCatalog.Kind)r.Kind);
        }

        // Where it is, by biome and as seen from the viewer.
        private static string Place(WorkerDirectory.Row r, Vector3 viewer)
        {
            return LecternCatalog.Where(LecternCatalog.BiomeName(r.Biome), viewer, r.Position);
        }

        // The worker's own name or station and where it is, for the kinds
        // that have one.
        private static string RowPlace(WorkerDirectory.Row r, Vector3 viewer)
        {
            string name = r.Kind == (int)LecternCatalog.Kind.Serpent
                ? Title(r) + " · "
                : r.Kind == (int)LecternCatalog.Kind.Runekeeper
                    ? StationName(r.Station) + " · "
                    : "";

            return name + Place(r, viewer);
        }

        // A station's name for the worker standing at it, which is the one
        // thing that actually locates a Runekeeper. Localised, and "its
        // station" where it has none.
        private static string StationName(int prefab)
        {
            GameObject obj = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab(prefab)
                : null;

            string name = obj ? obj.GetComponent<Piece>()?.m_name : null;
            // "its station" when there is no scene, no such prefab, no Piece or no name.
            if (string.IsNullOrEmpty(name)) return "its station";

            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        // The prefab whose icon stands for a kind.
        internal static string KindIconPrefab(LecternCatalog.Kind kind)
        {
            switch (kind)
            {
                case LecternCatalog.Kind.Herdwarden: return "Fenvelor_FarmPost";
                case LecternCatalog.Kind.Seedsower: return "Fenvelor_PlantingPost";
                case LecternCatalog.Kind.Grovetender: return "Fenvelor_TreePost";
                case LecternCatalog.Kind.Orebringer: return "Fenvelor_MiningPost";
                case LecternCatalog.Kind.Haulwright: return "Fenvelor_HaulerPost";
                case LecternCatalog.Kind.Runekeeper: return "Fenvelor_GeneralOffering";
                case LecternCatalog.Kind.Netcaster: return "Fenvelor_FishingPost";
                case LecternCatalog.Kind.Hallmender: return "Fenvelor_UpkeepPost";
                case LecternCatalog.Kind.Stonelayer: return "Fenvelor_BuilderPost";
                case LecternCatalog.Kind.Wildbringer: return "Fenvelor_ForagePost";
                case LecternCatalog.Kind.Hearthguard: return "Fenvelor_GuardPost";
            }

            // Serpent, and any kind not listed above, gets PostIcon.
            return PostIcon;
        }

        // The icon for any kind without a post of its own.
        private const string PostIcon = "FenvelorLightningRune";

        private static Sprite KindIcon(LecternCatalog.Kind kind)
        {
            GameObject obj = PrefabManager.Instance.GetPrefab(KindIconPrefab(kind));
            if (!obj) return null;

            Piece piece = obj.GetComponent<Piece>();
            // A prefab without a Piece falls back to its item's icon. A missing prefab gives null,
            // and Icon then draws nothing.
            return piece ? piece.m_icon : Hauling.HaulerUI.Icon(obj.GetComponent<ItemDrop>()?.m_itemData);
        }

        private void Map(WorkerDirectory.Row r)
        {
            // Captured before the window goes; the pin outlives this window.
            Vector3 at = r.Position;
            string label = Title(r);

            // The window is gone, OnDestroy included, before the map is asked to show the spot.
            Object.DestroyImmediate(gameObject);
            ReevesBoardPin.Show(at, label);
        }

        // A line in the middle of the list, where Needs you puts its empty
        // state and both pages say how many are behind what is shown.
        private void Centre(string text, float x, float y, Color color, int size = 17)
        {
            Text label = Label(body.transform, text, x, y, RowWidth, RowHeight, size);
            label.alignment = TextAnchor.MiddleCenter;
            label.color = color;
        }

        private static RectTransform Rect(Transform parent, string name,
            float x, float y, float width, float height, Color color)
        {
            GameObject obj = new(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);

            RectTransform rt = (RectTransform)obj.transform;
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(x, y);

            Image image = obj.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return rt;
        }

        private static Text Left(Transform parent, string text,
            float left, float y, float width, int size, float height = RowHeight)
        {
            // Label places by centre, so the left edge is moved by half the width.
            return Label(parent, text, left + width * 0.5f, y, width, height, size);
        }

        // Shrinks the text to fit, down to min.
        private static Text Fit(Text label, int min)
        {
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = min;
            label.resizeTextMaxSize = label.fontSize;
            return label;
        }

        private static void Icon(Transform parent, Sprite sprite, float x, float y, float size = 40f)
        {
            if (!sprite) return;
            Hauling.HaulerFilterButton.Icon(parent, "Icon", new Vector2(x, y), size).sprite = sprite;
        }

        private static void Dot(Transform parent, float x, float y, float size, Color color)
        {
            if (!disc)
            {
                Texture2D tex = new(32, 32, TextureFormat.RGBA32, false)
                {
                    name = "Fenvelor board dot",
                };
                tex.filterMode = FilterMode.Bilinear;

                for (int x0 = 0; x0 < 32; x0++)
                {
                    for (int y0 = 0; y0 < 32; y0++)
                    {
                        // Sampling at pixel centres keeps the disc symmetric about 16,16.
                        float dist = Vector2.Distance(new Vector2(x0 + 0.5f, y0 + 0.5f), new Vector2(16f, 16f));
                        // A disc of radius 16 with a one-pixel soft edge.
                        float fill = Mathf.Clamp01(16f - dist);
                        // The ring from radius 13 outwards darkens to 0.3 grey by 14. image.color
                        // multiplies it, so the ring is a darker tone of the dot's colour.
                        float shade = Mathf.Clamp01(dist - 13f);
                        tex.SetPixel(x0, y0, new Color(1f - shade * 0.7f, 1f - shade * 0.7f, 1f - shade * 0.7f, fill));
                    }
                }

                tex.Apply();
                // Built once and shared by every window. The rect covers the whole 32 by 32
                // texture only while HeaderPitch is 32.
                disc = Sprite.Create(tex, new Rect(0f, 0f, HeaderPitch, HeaderPitch), new Vector2(0.5f, 0.5f));
            }

            Image image = Hauling.HaulerFilterButton.Icon(parent, "Dot", new Vector2(x, y), size);
            image.sprite = disc;
            image.color = color;
        }

        private void OnDestroy()
        {
            // Only the active window clears active, so a window destroyed late by Destroy never
            // clears a newer one.
            if (active == this) active = null;
            Hauling.HaulerInput.Refresh();
        }
    }

    // The map pin for one worker. It goes after Seconds, or when the map
    // does.
    internal sealed class ReevesBoardPin : MonoBehaviour
    {
        internal const float Seconds = 120f;

        private static ReevesBoardPin current;

        private Minimap.PinData pin;
        private Minimap map;
        private float until;

        internal static void Show(Vector3 at, string label)
        {
            Minimap m = Minimap.instance;
            if (!m) return;

            // One at a time, so a second worth looking at does not leave the
            // first one standing somewhere it was never asked about.
            if (current) Object.Destroy(current.gameObject);

            GameObject obj = new("Fenvelor Reeve's board pin");
            current = obj.AddComponent<ReevesBoardPin>();
            current.map = m;
            // Unscaled time, so the two minutes run even while the game is paused or slowed.
            current.until = Time.unscaledTime + Seconds;

            // Not saved and not checked, with the worker's title as its label.
            current.pin = m.AddPin(at, Minimap.PinType.Icon3, label, false, false, 0L, default);

            // And the map shows the spot.
            m.ShowPointOnMap(at);
        }

        private void Update()
        {
            if (!map || Time.unscaledTime >= until) Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (map && pin != null) map.RemovePin(pin);
            if (current == this) current = null;
        }
    }
}
