/*
 * The board window holds at most one open page, because Open closes any earlier one first. Update
 * closes it when the player dies, walks more than 8 m away, presses Esc or the board loses its
 * valid view. Update also asks WorkerDirectory for fresh data every 5 s. Every 0.5 s it rebuilds a
 * signature string and calls Redraw only when that string differs from the last drawn one. Redraw
 * throws away the page object and draws either nearest-first cards for workers that need you, or
 * per-kind groups with one group expanded. A Map button closes the window and hands the worker's
 * position and title to ReevesBoardPin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Fenvelor.General;
using Jotunn.Managers;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Guide
{
    // The board on the wall: a page of workers that need you, and a page of all workers by kind.
    internal sealed class ReevesBoardWindow : MonoBehaviour
    {
        internal const float Width = 700f, Height = 560f;
        /// <summary>
        /// CardTop and CardPitch place card i at y = 124 - 72i, so five cards land at 124, 52, -20,
        /// -92 and -164.
        /// </summary>
        internal const float TitleY = 238f, TabY = 196f, ListY = -20f, ListHeight = 370f, ListWidth = 640f,
            CloseY = -245f, CardTop = 124f, CardPitch = 72f, CardHeight = 64f, CardWidth = 620f;
        /// <summary>
        /// Cap on cards for the Needs you page; past it, CardsShown gives up one slot to the "more"
        /// line.
        /// </summary>
        internal const int MaxCards = 5;
        /// <summary>
        /// In DrawAll each header moves y down by HeaderPitch and each drawn row by RowPitch;
        /// RowsThatFit uses the same pitches.
        /// </summary>
        internal const float HeaderPitch = 36f, HeaderHeight = 32f, RowPitch = 34f, RowHeight = 30f, RowWidth = 600f;

        /// <summary>
        /// The open window, if any; OnDestroy clears it only while it still refers to that
        /// instance.
        /// </summary>
        private static ReevesBoardWindow active;

        internal static bool Visible
        {
            get
            {
                return active && active.isActiveAndEnabled;
            }
        }

        internal static void Close()
        {
            // DestroyImmediate runs the old window's OnDestroy at once, so active is already
            // cleared before Open assigns the new window.
            if (active) UnityEngine.Object.DestroyImmediate(active.gameObject);
        }

        internal static void Open(ReevesBoard board)
        {
            // Does nothing for a missing board, on a headless instance, or while the front GUI
            // canvas is absent.
            if (board && !GUIManager.IsHeadless() && GUIManager.CustomGUIFront)
            {
                Close();
                GameObject root = HaulerUI.Root("Fenvelor Reeve's board", Width, Height);
                active = root.AddComponent<ReevesBoardWindow>();
                active.board = board;
                HaulerInput.Capture();
                // If Build throws, destroying the root runs OnDestroy, which also calls
                // HaulerInput.Refresh, and the exception is rethrown.
                try { active.Build(); }
                catch { UnityEngine.Object.DestroyImmediate(root); active = null; throw; }
            }
        }

        private ReevesBoard board;
        /// <summary>
        /// Indexed like TabNames; Show recolours both on every tab switch.
        /// </summary>
        private readonly Button[] tabs = new Button[2];
        private GameObject body;
        internal static readonly string[] TabNames = { "Needs you", "All workers" };
        private int tab;
        /// <summary>
        /// Null means no header has been clicked yet, so DrawAll picks one; -1 means the player
        /// collapsed the open group and no kind matches.
        /// </summary>
        private System.Nullable<int> openKind;
        /// <summary>
        /// Signature of the page on screen; it starts null, so the first check always redraws.
        /// </summary>
        private string drawn;
        /// <summary>
        /// Unscaled time of the next signature check; setting it to 0 forces a check on the next
        /// Update.
        /// </summary>
        private float next;
        private float nextAsk;
        /// <summary>
        /// Makes the page-failure warning log only once per window.
        /// </summary>
        private bool warned;
        internal const string NothingText = "Nothing needs you right now.";
        /// <summary>
        /// Built on the first Dot call and then shared by every window.
        /// </summary>
        private static Sprite disc;

        internal static readonly Color Green = new Color(0.45f, 0.8f, 0.4f);
        internal static readonly Color Grey = new Color(0.62f, 0.62f, 0.62f);
        internal static readonly Color Amber = GeneralPanel.Outlined;

        // The first tab counts whoever needs you right now.
        internal static string TabLabel(int needs)
        {
            // TabLabel(3) gives "Needs you (3)"; zero or a negative count gives the bare name.
            if (needs <= 0) return TabNames[0];
            return TabNames[0] + " (" + needs + ")";
        }

        internal static string EmptyText(bool known, bool unanswered, int total)
        {
            // A null result means the page itself should be drawn; EmptyText(true, false, 4)
            // returns null.
            if (known) return total == 0 ? "No workers yet. Build a shrine from the command wand's build menu." : null;
            return unanswered ? "No answer from the server yet. Close the board and open it again." : "Checking…";
        }

        private void Build()
        {
            HaulerUI.Label(transform, "Reeve's board", -110f, TitleY, 400f, 40f, 26);
            for (int i = 0; i < TabNames.Length; i++)
            {
                // Copied so each lambda keeps its own index; the for loop variable is shared by
                // all iterations.
                int t = i;
                // (i - 0.5) * 162 puts the two 150-wide tabs at x -81 and 81, leaving a 12 px gap.
                tabs[i] = HaulerUI.Button(transform, TabNames[i], (i - 0.5f) * 162f, TabY, 150f, () => Show(t), 30f);
            }
            Rect(transform, "List", 0f, ListY, ListWidth, ListHeight, GeneralPanel.ListColor);
            HaulerUI.Button(transform, "Close", 0f, CloseY, 132f, () => Destroy(gameObject), 38f);
            WorkerDirectory.Instance?.Ask();
            // Sets the 5 s timer so Update does not ask again straight after this first request.
            nextAsk = UnityEngine.Time.unscaledTime + 5f;
            // Show only marks the tab and zeroes next; the first Update draws the page.
            Show(0);
        }

        private void Show(int t)
        {
            tab = t;
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].GetComponent<Image>().color = i == tab ? HaulerUI.TabColor : Color.white;
                Outline o = tabs[i].GetComponent<Outline>();
                // The Outline is added only once, then toggled, so repeated tab switches do not
                // stack components.
                if (!o) o = tabs[i].gameObject.AddComponent<Outline>();
                o.effectColor = Amber; o.effectDistance = new Vector2(2f, -2f);
                o.enabled = i == tab;
            }
            // The tab number is part of the signature, so switching tabs always redraws on the
            // next frame.
            next = 0f;
        }

        // --- live refresh, and closing when the board goes or the player walks off ---

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // More than 8 m from the board, or Esc, closes it.
            if (!player || player.IsDead() || !board || !board.View || !board.View.IsValid()
                || (player.transform.position - board.transform.position).sqrMagnitude > 64f || Input.GetKeyDown(KeyCode.Escape))
            {
                Destroy(gameObject); return;
            }
            // Roughly every five seconds.
            if (UnityEngine.Time.unscaledTime >= nextAsk)
            {
                nextAsk = UnityEngine.Time.unscaledTime + 5f;
                WorkerDirectory.Instance?.Ask();
            }
            // Only a changed signature redraws, so a live page does not flicker.
            if (UnityEngine.Time.unscaledTime >= next)
            {
                next = UnityEngine.Time.unscaledTime + 0.5f;
                // The check only builds a string; the page is rebuilt only when it differs.
                if (Signature() != drawn) Redraw();
            }
        }

        private string Signature()
        {
            WorkerDirectory d = WorkerDirectory.Instance;
            // The identity hash of Rows makes a replaced list count as a change, whatever its
            // contents; without a directory the tail is "none".
            return tab + "|" + openKind + "|" + (d ? d.Known + "|" + d.Unanswered + "|" + d.Needs
                + "|" + RuntimeHelpers.GetHashCode(d.Rows) : "none");
        }

        private void Redraw()
        {
            // Stored before drawing, so a page that throws is not retried every half second until
            // the signature changes.
            drawn = Signature();
            WorkerDirectory d = WorkerDirectory.Instance;
            // The tab shows a count only once the directory is known; before that it shows the
            // bare name.
            tabs[0].GetComponentInChildren<Text>().text = TabLabel(d && d.Known ? d.Needs : 0);
            // DestroyImmediate removes the old page at once, so it never shares a frame with the
            // new one.
            if (body) DestroyImmediate(body);
            body = new GameObject("Board page", typeof(RectTransform));
            body.transform.SetParent(transform, false);
            try
            {
                string empty = EmptyText(d && d.Known, d && d.Unanswered, d ? d.Total : 0);
                // Every page waits for the answer and says so if it never comes.
                if (empty != null) Centre(empty, 0f, 18f, HaulerPanel.Dim);
                else if (tab == 0) DrawNeeds(d); else DrawAll(d);
            }
            catch (Exception e)
            {
                // The exception is swallowed and the page stays as far as it got.
                if (!warned) { warned = true; Jotunn.Logger.LogWarning("Fenvelor Reeve's board page failed: " + e); }
            }
        }

        // Nearest first.
        private void DrawNeeds(WorkerDirectory d)
        {
            Vector3 viewer = Player.m_localPlayer.transform.position;
            // Ordering uses the squared distance from the player, which ranks the same as the true
            // distance.
            List<WorkerDirectory.Row> needs = d.Rows.Where(r => r.NeedsYou)
                .OrderBy(r => (r.Position - viewer).sqrMagnitude).ToList();
            if (needs.Count == 0)
            {
                // Green dot above the line, for an empty list.
                Dot(body.transform, 0f, 40f, 24f, Green);
                Centre(NothingText, 0f, 0f, Color.white, 20);
                return;
            }
            int shown = CardsShown(needs.Count);
            // With 7 needs, CardsShown gives 4 cards at y 124 to -92, and the line at -164 reads
            // "3 more — see All workers".
            for (int i = 0; i < shown; i++) Card(needs[i], CardTop - i * CardPitch, viewer);
            if (shown < needs.Count) Centre(MoreText(needs.Count - shown), 0f, CardTop - shown * CardPitch, HaulerPanel.Dim, 15);
        }

        // Five rows shown; more collapses to four and says how many. `CardsShown(6)` is 4.
        internal static int CardsShown(int needs) { return needs > MaxCards ? MaxCards - 1 : needs; }

        internal static string MoreText(int more)
        {
            return (more == 1 ? "1 more" : more.ToString() + " more") + " — see All workers";
        }

        private void Card(WorkerDirectory.Row r, float y, Vector3 viewer)
        {
            RectTransform row = Rect(body.transform, "Card", 0f, y, CardWidth, CardHeight, GeneralPanel.RowColor);
            Outline o = row.gameObject.AddComponent<Outline>();
            o.effectColor = GeneralPanel.RowEdge; o.effectDistance = new Vector2(1f, -1f);
            // Sits at x -307 with width 6, so it spans -310 to -304, the left edge of the 620-wide
            // card.
            Rect(row, "Stripe", -307f, 0f, 6f, CardHeight, Amber);
            Rect(row, "Slot", -270f, 0f, 46f, 46f, new Color(0.07f, 0.07f, 0.08f, 0.95f));
            // Any kind outside the cases in KindIconPrefab falls to its default prefab.
            Icon(row, KindIcon((LecternCatalog.Kind)r.Kind), -270f, 0f, 40f);
            const float left = -236f;
            // Left takes a left edge, so the title spans x -236 to 14.
            Text title = Left(row, Title(r), left, 13f, 250f, 18, 26f);
            title.fontStyle = FontStyle.Bold;
            Fit(title, 13);
            Text place = HaulerUI.Label(row, Place(r, viewer), 90f, 13f, 260f, 26f, 14);
            place.alignment = TextAnchor.UpperRight; place.color = HaulerPanel.Dim;
            Fit(place, 11);
            Text status = Left(row, r.Status + ". " + r.Do, left, -14f, 470f, 15, 26f);
            status.color = Amber;
            Fit(status, 11);
            WorkerDirectory.Row row2 = r;
            // Map closes the window and leaves a pin for this worker.
            HaulerUI.Button(row, "Map", 265f, 0f, CardHeight, () => Map(row2), 30f);
        }

        // --- All workers, one header per kind, one kind open at a time ---

        private void DrawAll(WorkerDirectory d)
        {
            Vector3 viewer = Player.m_localPlayer.transform.position;
            // Kinds 0 to 6 that have at least one row, in numeric order.
            List<int> kinds = Enumerable.Range(0, 7).Where(k => d.Rows.Any(r => r.Kind == k)).ToList();
            // A kind the player clicked wins; otherwise OpenKind chooses one.
            int open = openKind ?? OpenKind(d.Rows, kinds);
            float y = 145f;
            // RowsThatFit(3) = (362 - 108 - 4) / 34 = 7.35, truncated to 7.
            int fit = RowsThatFit(kinds.Count);
            foreach (int kind in kinds)
            {
                List<WorkerDirectory.Row> rows = d.Rows.Where(r => r.Kind == kind)
                    .OrderByDescending(r => r.NeedsYou).ThenBy(r => (r.Position - viewer).sqrMagnitude).ToList();
                Component header = LecternRow.Add(body.transform, y, CardWidth, HeaderHeight, false, () =>
                { openKind = (open == kind) ? -1 : kind; next = 0f; });
                Text chevron = Left(header.transform, "›", -300f, 1f, 16f, 20);
                chevron.alignment = TextAnchor.MiddleCenter;
                // The chevron is turned -90° only on the open group.
                if (kind == open) chevron.rectTransform.localEulerAngles = new Vector3(0f, 0f, -90f);
                Left(header.transform, GroupName((LecternCatalog.Kind)kind), -280f, 0f, 300f, 17).fontStyle = FontStyle.Bold;
                Summary(header.transform, rows);
                y -= HeaderPitch;
                if (kind != open) continue;
                // With fit 7 and 10 rows, 6 are drawn and the next line reads "4 more further
                // away"; rows needing you come first, then the nearer ones.
                int shown = rows.Count <= fit ? rows.Count : Math.Max(0, fit - 1);
                for (int i = 0; i < shown; i++) { WorkerRow(rows[i], y + 1f, viewer); y -= RowPitch; }
                if (shown < rows.Count)
                {
                    Centre((rows.Count - shown).ToString() + " more further away",
                        0f, y + 1f, HaulerPanel.Dim, 14);
                    y -= RowPitch;
                }
                // Gap after each group; RowsThatFit subtracts the same 4.
                y -= 4f;
            }
        }

        internal static int OpenKind(List<WorkerDirectory.Row> rows, List<int> kinds)
        {
            // First kind with a row that needs you; otherwise the first kind present, or -1 when
            // there are none.
            foreach (int kind in kinds) if (rows.Any(r => r.Kind == kind && r.NeedsYou)) return kind;
            return kinds.Count > 0 ? kinds[0] : -1;
        }

        // As many rows as fit in the 362 px left beside the headers, at least one.
        internal static int RowsThatFit(int kinds) { return Math.Max(1, (int)((362f - kinds * HeaderPitch - 4f) / RowPitch)); }

        internal static string GroupName(LecternCatalog.Kind kind)
        {
            // Only Serpent is turned into a plural; other kinds use the enum name as it stands.
            if (kind == LecternCatalog.Kind.Serpent) return "Serpents";
            return kind.ToString();
        }

        // A count and a coloured dot for each state that has any workers.
        private static void Summary(Transform header, List<WorkerDirectory.Row> rows)
        {
            float x = 290f;
            // Right to left: amber for needs you, grey for idle, green for working.
            foreach ((WorkerAttention.State state, Color color) in new[] { (WorkerAttention.State.NeedsYou, Amber), (WorkerAttention.State.Idle, Grey), (WorkerAttention.State.Working, Green) })
            {
                int n = rows.Count(r => r.State == (int)state);
                // An absent state leaves no gap, so the next state's group of count and dot moves
                // 64 px to the right of where it would be.
                if (n == 0) continue;
                // The count sits 15 px left of x and its dot 42 px left.
                Text count = HaulerUI.Label(header, n.ToString(), x - 15f, 0f, RowHeight, RowHeight, 16);
                count.alignment = TextAnchor.MiddleRight;
                Dot(header, x - 42f, 0f, 14f, color);
                x -= 64f;
            }
        }

        // Who, where, how full, what it is doing, and Map.
        private void WorkerRow(WorkerDirectory.Row r, float y, Vector3 viewer)
        {
            RectTransform row = Rect(body.transform, "Worker", 0f, y, RowWidth, RowHeight, GeneralPanel.RowColor);
            Dot(row, -282f, 0f, 14f, StateColor(r.State));
            Fit(Left(row, RowPlace(r, viewer), -266f, 0f, 232f, 14), 11);
            // Serpent rows show no living/capacity count.
            if (r.Kind != (int)LecternCatalog.Kind.Serpent)
                Left(row, r.Living + "/" + r.Capacity, -28f, 0f, 40f, 14).color = HaulerPanel.Dim;
            Text status = Left(row, r.Status, 18f, 0f, 204f, 14);
            Fit(status, 11);
            // Amber when it needs you, white while working, dim otherwise.
            status.color = r.NeedsYou ? Amber : (r.State == (int)WorkerAttention.State.Working ? Color.white : HaulerPanel.Dim);
            WorkerDirectory.Row target = r;
            HaulerUI.Button(row, "Map", 262f, 0f, 64f, () => Map(target), 26f);
        }

        /// <summary>
        /// Any state other than NeedsYou or Working is grey.
        /// </summary>
        internal static Color StateColor(int state) { return state == (int)WorkerAttention.State.NeedsYou ? Amber : (state == (int)WorkerAttention.State.Working ? Green : Grey); }

        internal static string Title(WorkerDirectory.Row r)
        {
            if (r.Kind == (int)LecternCatalog.Kind.Serpent)
                return string.IsNullOrEmpty(r.Name) ? "Sea serpent" : r.Name;
            if (r.Kind == (int)LecternCatalog.Kind.Runekeeper) return "Runekeeper at " + StationName(r.Station);
            return LecternCatalog.KindName((LecternCatalog.Kind)r.Kind);
        }

        private static string Place(WorkerDirectory.Row r, Vector3 viewer)
        {
            return LecternCatalog.Where(LecternCatalog.BiomeName(r.Biome), viewer, r.Position);
        }

        private static string RowPlace(WorkerDirectory.Row r, Vector3 viewer)
        {
            string prefix = r.Kind == (int)LecternCatalog.Kind.Serpent ? Title(r) + " · "
                : r.Kind == (int)LecternCatalog.Kind.Runekeeper ? StationName(r.Station) + " · " : "";
            return prefix + Place(r, viewer);
        }

        private static string StationName(int prefab)
        {
            GameObject station = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            string name = station ? station.GetComponent<Piece>()?.m_name : null;
            // Localized when a Localization instance exists; falls back to "its station" when the
            // scene, prefab, Piece or name is missing.
            return !string.IsNullOrEmpty(name) ? Localization.instance?.Localize(name) ?? name
                : "its station";
        }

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
                default: return "FenvelorLightningRune";
            }
        }

        private static Sprite KindIcon(LecternCatalog.Kind kind)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(KindIconPrefab(kind));
            // A missing prefab gives a null sprite, and Icon then draws nothing.
            if (prefab == null) return null;
            // Posts and the shrine are pieces, so use the exact sprite their tile uses.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece) return piece.m_icon;
            // Item prefabs without a Piece use their item data's icon.
            return HaulerUI.Icon(prefab.GetComponent<ItemDrop>()?.m_itemData);
        }

        private void Map(WorkerDirectory.Row r)
        {
            // Position and title are read before the window is destroyed; the pin is shown after
            // it is gone.
            Vector3 at = r.Position;
            string label = Title(r);
            DestroyImmediate(gameObject);
            ReevesBoardPin.Show(at, label);
        }

        private void Centre(string text, float x, float y, Color color, int size = 17)
        {
            // Centred lines use the row size of 600 by 30, whatever their text.
            Text label = HaulerUI.Label(body.transform, text, x, y, RowWidth, RowHeight, size);
            label.alignment = TextAnchor.MiddleCenter;
            label.color = color;
        }

        private static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height, Color color)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            gameObject.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, y);
            Image image = gameObject.GetComponent<Image>();
            image.color = color;
            // These plain rectangles do not catch clicks, so buttons on top of them still get
            // them.
            image.raycastTarget = false;
            return rect;
        }

        private static Text Left(Transform parent, string text, float left, float y, float width, int size, float height = 30f)
        {
            // Converts the left edge to a centre: left -236 and width 250 put the label centre at
            // -111.
            return HaulerUI.Label(parent, text, left + width * 0.5f, y, width, height, size);
        }

        private static Text Fit(Text label, int min)
        {
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = min;
            // Best fit can shrink the text to min but never grows it above the size it was set
            // with.
            label.resizeTextMaxSize = label.fontSize;
            return label;
        }

        private static void Icon(Transform parent, Sprite sprite, float x, float y, float size)
        {
            if (sprite == null) return;
            HaulerFilterButton.Icon(parent, "Icon", new Vector2(x, y), size).sprite = sprite;
        }

        private static void Dot(Transform parent, float x, float y, float size, Color color)
        {
            if (disc == null)
            {
                Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Fenvelor board dot", filterMode = FilterMode.Bilinear };
                for (int yy = 0; yy < 32; yy++) for (int xx = 0; xx < 32; xx++)
                {
                    float d = Vector2.Distance(new Vector2(xx + 0.5f, yy + 0.5f), new Vector2(16f, 16f));
                    // The alpha fades over the outer pixel and rim ramps from radius 13 to 14; at
                    // d = 14.5, alpha is 1 and grey is 0.3, so a dark ring circles the tinted
                    // centre.
                    float alpha = Mathf.Clamp01(16f - d), rim = Mathf.Clamp01(d - 13f);
                    texture.SetPixel(xx, yy, new Color(1f - rim * 0.7f, 1f - rim * 0.7f, 1f - rim * 0.7f, alpha));
                }
                texture.Apply();
                disc = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            }
            Image image = HaulerFilterButton.Icon(parent, "Dot", new Vector2(x, y), size);
            // The white centre takes the Image colour, so one texture serves every state colour.
            image.sprite = disc; image.color = color;
        }

        private void OnDestroy()
        {
            // Input is refreshed on every close, whether from Esc, walking away, Map or Close.
            if (active == this) active = null;
            HaulerInput.Refresh();
        }
    }
}
