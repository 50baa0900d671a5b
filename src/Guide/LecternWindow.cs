/*
 * Shows a two-tab window for a SkaldLectern: a progression view that lists every tier with its
 * item families and worker targets, and a checklist of steps folded by biome. Open removes any
 * earlier window, builds a root object, captures input and draws the first tab; OnDestroy clears
 * the static instance and refreshes input. Each page is rebuilt from scratch under one body object
 * by Redraw, which Update calls at most every half second and only when Signature differs from the
 * signature last drawn. Clicks change the selection fields and zero the timer so the next Update
 * redraws straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Hauling;
using Fenvelor.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Guide
{
    internal sealed class LecternWindow : MonoBehaviour
    {
        /// <summary>
        /// Size of the window root; the page layouts below assume local coordinates centred on it,
        /// running from -430 to 430 horizontally.
        /// </summary>
        internal const float Width = 860f;
        internal const float Height = 750f;

        /// <summary>
        /// Vertical positions of the tab row and the close button, both measured from the window
        /// centre.
        /// </summary>
        internal const float TabY = 340f;
        internal const float CloseY = -340f;
        /// <summary>
        /// Top edge shared by the content panels, and the height of the progression panels (309 -
        /// 614 gives a bottom edge of -305).
        /// </summary>
        internal const float PanelTop = 309f;
        internal const float PanelHeight = 614f;
        internal const float ListWidth = 215f;
        /// <summary>
        /// Vertical distance between tier rows in the progression list.
        /// </summary>
        internal const float BiomePitch = 74f;
        internal const float HeaderHeight = 58f;
        /// <summary>
        /// Heights in the card layout; Cards adds them to work out each card's and each family's
        /// height.
        /// </summary>
        internal const float FamilyTitle = 18f;
        internal const float CardName = 20f;
        internal const float CardLine = 15f;
        internal const float CardGap = 12f;
        internal const float FamilyGap = 14f;
        /// <summary>
        /// Heights of the "Workers can also handle" strip: one title row, then one row per target
        /// kind.
        /// </summary>
        internal const float TargetTitle = 24f;
        internal const float TargetRow = 24f;
        internal const float TargetIcon = 22f;
        /// <summary>
        /// Room kept for the page arrows, which is why Cards subtracts it from the height available
        /// when it paginates.
        /// </summary>
        internal const float PageRow = 34f;
        internal const float BannerHeight = 96f;
        /// <summary>
        /// Vertical step per checklist group header and per step row.
        /// </summary>
        internal const float GroupPitch = 44f;
        internal const float StepPitch = 40f;

        internal static readonly string[] TabNames =
            { "Progression", "Checklist" };

        /// <summary>
        /// Panel background, plus the colours used for unlocked or finished things, family titles
        /// and the band behind the suggested step.
        /// </summary>
        private static readonly Color BoxColor = new Color(0.06f, 0.07f, 0.08f, 0.8f);
        private static readonly Color OpenColor = new Color(0.56f, 0.82f, 0.56f);
        private static readonly Color FamilyColor = new Color(0.86f, 0.72f, 0.48f);
        private static readonly Color SuggestedBand = new Color(1f, 0.92f, 0.02f, 0.1f);

        /// <summary>
        /// The only open window, if any; Open replaces it and OnDestroy clears it.
        /// </summary>
        private static LecternWindow active;

        private SkaldLectern lectern;
        /// <summary>
        /// One button per tab name, kept so Show can recolour the selected tab.
        /// </summary>
        private readonly Button[] tabs = new Button[TabNames.Length];
        /// <summary>
        /// Parent of everything Redraw creates, so one destroy clears the whole page.
        /// </summary>
        private GameObject body;

        /// <summary>
        /// Selection state read by Signature. biome is null until a tier is clicked, openGroup is
        /// null until a group header is clicked, and -1 folds every group.
        /// </summary>
        private int tab;
        private Tier? biome;
        private int page;
        private int? openGroup;
        /// <summary>
        /// Signature of the page last drawn, time of the next redraw check, time of the next worker
        /// query, and whether a draw failure has already been logged.
        /// </summary>
        private string drawn;
        private float next;
        private float nextAsk;
        private bool warned;

        internal static bool Visible
        {
            get { return active != null && active.isActiveAndEnabled; }
        }

        /// <summary>
        /// DestroyImmediate runs the old window's OnDestroy now, before Open assigns a new active
        /// instance.
        /// </summary>
        internal static void Close()
        {
            if (active != null) DestroyImmediate(active.gameObject);
        }

        internal static void Open(SkaldLectern lectern)
        {
            // Without a lectern, in a headless instance or before the custom GUI layer exists, no
            // window is built.
            if (lectern == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
                return;

            Close();

            GameObject root = HaulerUI.Root("Fenvelor Skald's lectern", Width, Height);
            active = root.AddComponent<LecternWindow>();
            active.lectern = lectern;

            // Input stays captured until OnDestroy calls HaulerInput.Refresh.
            HaulerInput.Capture();

            // If building fails, the root is destroyed and the static reference is cleared before
            // rethrowing, so Visible does not report a half-built window.
            try { active.Build(); }
            catch { DestroyImmediate(root); active = null; throw; }
        }

        private void Build()
        {
            // Tab buttons sit at x = (i - 0.5) * 160, which puts the two tabs at -80 and 80.
            for (int i = 0; i < TabNames.Length; i++)
            {
                // Copies the loop index, because a C# for-loop variable is shared by every lambda
                // that captures it.
                int tab = i;
                tabs[i] = HaulerUI.Button(transform, TabNames[i], (i - 0.5f) * 160f, TabY, 150f,
                    () => Show(tab), height: 30f);
            }
            HaulerUI.Button(transform, "Close", 0f, CloseY, 132f,
                () => Destroy(gameObject), height: 38f);

            // Asks for worker data when the window opens and again every 5 seconds while the
            // checklist is shown.
            if (WorkerDirectory.Instance != null) WorkerDirectory.Instance.Ask();
            nextAsk = Time.unscaledTime + 5f;

            Show(0);
        }

        /// <summary>
        /// Highlights the chosen tab and redraws at once instead of waiting for Update.
        /// </summary>
        private void Show(int t)
        {
            tab = t;
            for (int i = 0; i < tabs.Length; i++)
                tabs[i].GetComponent<Image>().color = i == tab
                    ? HaulerUI.TabColor : Color.white;
            Redraw();
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // The window closes on death, when the lectern or its network view is gone, on Escape,
            // or beyond 8 units from the lectern; squared lengths are compared to avoid a square
            // root.
            if (player == null || player.IsDead() || lectern == null || lectern.View == null
                || !lectern.View.IsValid()
                || (player.transform.position - lectern.transform.position).sqrMagnitude > 8f * 8f
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Destroy(gameObject);
                return;
            }

            if (tab == 1 && Time.unscaledTime >= nextAsk)
            {
                nextAsk = Time.unscaledTime + 5f;
                if (WorkerDirectory.Instance != null) WorkerDirectory.Instance.Ask();
            }

            // Throttles the signature check to twice a second; the click handlers set next to 0 to
            // get an immediate check.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            if (Signature() != drawn) Redraw();
        }

        private string Signature()
        {
            WorkerDirectory w = WorkerDirectory.Instance;
            // Joins every value the visible page depends on. Worker fields are included only on
            // the checklist tab, and the identity hash of Rows changes only when Rows refers to a
            // different list object.
            return tab + "|" + biome + "|" + page + "|" + openGroup + "|"
                + Unlocks.Ready + "|" + Unlocks.Mask() + "|"
                + (ProgressionNetwork.Current != null
                    ? ProgressionNetwork.Current.Revision : -1L)
                + (tab == 1 && w != null ? "|" + w.Known + w.Unanswered
                    + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(w.Rows) : "");
        }

        private void Redraw()
        {
            // The signature is stored before drawing, so a page that throws is not retried until
            // some input changes.
            drawn = Signature();
            // DestroyImmediate removes the old page in the same frame, so two copies are never
            // visible at once.
            if (body != null) DestroyImmediate(body);
            body = new GameObject("Lectern page", typeof(RectTransform));
            body.transform.SetParent(transform, false);
            try
            {
                if (tab == 0) DrawProgression();
                else DrawChecklist();
            }
            catch (Exception e)
            {
                // Only the first failure is logged, because a failing page would otherwise log on
                // every redraw.
                if (!warned) { warned = true; Jotunn.Logger.LogWarning("Fenvelor lectern page failed: " + e); }
            }
        }

        private void DrawProgression()
        {
            // shown is the tier the player clicked; otherwise the next tier to unlock, or Meadows
            // when there is none.
            Tier? next = LecternCatalog.NextTier(Unlocks.IsTierUnlocked);
            Tier shown = biome ?? next ?? Tier.Meadows;

            // List panel centre is -430 + 107.5 + 20 = -302.5, so it spans from -410 to -195.
            RectTransform list = Panel(-Width / 2f + ListWidth / 2f + 20f, ListWidth, PanelHeight);
            int row = 0;
            foreach (Tier tier in ProgressionTiers.All)
            {
                bool open = Unlocks.IsTierUnlocked(tier);
                // Only one tier can be marked as suggested, and only once unlock data is ready.
                bool suggested = tier == next && Unlocks.Ready;
                Tier which = tier;
                // Row centres start at 309 - 43 = 266 and step down 74 per tier.
                RectTransform entry = LecternRow.Add(list, PanelTop - 43f - row * BiomePitch,
                    ListWidth - 8f, 66f, tier == shown, () => { biome = which; page = 0; this.next = 0f; });

                Left(entry, (row + 1) + ".", -94f, 10f, 26f, 15, 24f);
                Left(entry, ProgressionTiers.Name(tier), -68f, 10f, 160f, 17, 24f);
                Left(entry, LecternCatalog.TierWord(Unlocks.Ready, open, suggested), -68f, -12f, 160f, 13,
                    CardName).color = open ? OpenColor : suggested ? Color.yellow : HaulerPanel.Dim;
                row++;
            }

            // With lo = -185, the detail box is centred at 112.5 and is 595 wide, filling the
            // space to the right of the list up to 410.
            bool sort = Unlocks.IsTierUnlocked(shown);
            float lo = -185f;
            RectTransform box = Panel((lo + 410f) / 2f, 410f - lo, PanelHeight);
            Header(box, ProgressionTiers.Name(shown), Color.white,
                LecternCatalog.TierState(Unlocks.Ready, sort, shown == next, Unlocks.NeedsText(shown)),
                sort ? OpenColor : shown == next && Unlocks.Ready ? Color.yellow : HaulerPanel.Dim);

            // The targets strip sits at the bottom of the box, and the cards fill the space from
            // below the 58-unit header down to 12 units above the strip.
            float top = Targets(box, WorkGates.TargetsAt(shown));
            Cards(box, shown, box.sizeDelta.y / 2f - HeaderHeight, top - CardGap);
        }

        private RectTransform Panel(float x, float width, float height, float top = PanelTop)
        {
            return Rect(body.transform, "Panel", x, top - height / 2f, width, height, BoxColor);
        }

        private static RectTransform Rect(Transform parent, string name, float x, float y,
            float width, float height, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = new Vector2(x, y);
            Image image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return rt;
        }

        private static void Header(RectTransform box, string title, Color titleColor,
            string line, Color lineColor)
        {
            float box_top = box.sizeDelta.y / 2f;
            float box_left = -box.sizeDelta.x / 2f + 16f;
            float width = box.sizeDelta.x - 32f;

            Text head = Left(box, title, box_left, box_top - 18f, width, 20, 28f);
            head.color = titleColor;
            Fit(head, 15);

            // An empty state line is skipped, but the divider is always drawn.
            if (line.Length > 0)
            {
                Text state = Left(box, line, box_left, box_top - 41f, width, 14, 22f);
                state.color = lineColor;
                Fit(state, 12);
            }
            Rect(box, "Line", 0f, box_top - 54f, box.sizeDelta.x - 28f, 1f, HaulerPanel.Line);
        }

        /// <summary>
        /// Lays out a tier's families in two columns between top and bottom, splitting them into
        /// pages when a column would overflow.
        /// </summary>
        private void Cards(RectTransform box, Tier tier, float top, float bottom)
        {
            float width = box.sizeDelta.x;
            // Each column is half the box minus the 8-unit side margins, and 58 units are reserved
            // for the icon next to the text.
            float column = (width - 16f) / 2f;
            float left = -width / 2f + 8f;
            float text = column - 58f;

            List<LecternCatalog.Group> groups = LecternCatalog.FamiliesAt(tier);
            if (groups.Count == 0)
            {
                Left(box, "Nothing new to make here.", left + 16f, top - 16f, width - 48f, 14, 26f).color = HaulerPanel.Dim;
                return;
            }

            List<List<Card>> cards = new List<List<Card>>();
            foreach (LecternCatalog.Group family in groups)
            {
                List<Card> made = new List<Card>();
                foreach (LecternCatalog.Entry entry in family.Entries)
                {
                    // Labels are created at the origin only to be measured; they are positioned
                    // later or destroyed if their card is not on the current page.
                    Text name = Fit(Left(box, DisplayName(entry.Prefab), 0f, 0f, text, 15, CardName), 12);
                    Text does = Left(box, entry.Does, 0f, 0f, text, 13, 32f);
                    does.alignment = TextAnchor.UpperLeft;
                    does.color = HaulerPanel.Dim;
                    // preferredHeight is read before Fit turns on best fit. Any description taller
                    // than 22.5 counts as two lines, so a card is 20 + 15 = 35 or 20 + 30 = 50
                    // units tall.
                    int lines = does.preferredHeight > CardLine + 7.5f ? 2 : 1;
                    Fit(does, 11);

                    made.Add(new Card
                    {
                        Icon = Icon(box, PrefabIcon(entry.Prefab), 0f, 0f, 32f),
                        Name = name.rectTransform,
                        Does = does.rectTransform,
                        Height = CardName + lines * CardLine
                    });
                }
                cards.Add(made);
            }

            // The height of each family block, e.g. cards of 35 and 50 give 18 + 85 + 12 = 115.
            List<float> heights = cards.Select(c => Block(c, CardGap)).ToList();
            // When the taller column fits the free area, each family keeps the side given by split
            // and everything goes on page 0; otherwise Pages packs the card heights into the area
            // less the arrow row.
            int split = LecternCatalog.Split(heights, FamilyGap);
            float area = top - bottom;
            List<LecternCatalog.Run> card_runs =
                Math.Max(LecternCatalog.Column(heights, 0, split, FamilyGap),
                    LecternCatalog.Column(heights, split, heights.Count, FamilyGap)) > area
                ? LecternCatalog.Pages(cards.Select(c => c.Select(x => x.Height).ToArray()).ToList(),
                    FamilyTitle, CardGap, FamilyGap, area - PageRow)
                : Enumerable.Range(0, cards.Count)
                    .Select(f => new LecternCatalog.Run { Side = f >= split ? 1 : 0, Family = f, To = cards[f].Count })
                    .ToList();
            // The page count comes from the last run's Page; runs built without paging leave Page
            // at its default of 0.
            int pages = card_runs[card_runs.Count - 1].Page + 1;
            // Clamping keeps a stored page inside the range when the current tier has fewer pages.
            page = Mathf.Clamp(page, 0, pages - 1);

            // Running y cursors for the left and right columns, both starting at the top of the
            // card area.
            float[] dropped = { top, top };
            foreach (LecternCatalog.Run run in card_runs)
            {
                if (run.Page != page) continue;
                float span = left + run.Side * column;
                // The family gap is added only before a family that is not the first in its
                // column.
                if (dropped[run.Side] < top) dropped[run.Side] -= FamilyGap;

                Left(box, groups[run.Family].Name, span + CardGap, dropped[run.Side] - 9f,
                    column - 24f, 13, FamilyTitle).color = FamilyColor;
                dropped[run.Side] -= FamilyTitle;

                for (int i = run.From; i < run.To; i++)
                {
                    Card c = cards[run.Family][i];
                    // Cards inside a family are separated by CardGap, but the first card in a run
                    // sits directly under the family title.
                    if (i > run.From) dropped[run.Side] -= CardGap;
                    if (c.Icon != null)
                        c.Icon.anchoredPosition = new Vector2(span + 24f,
                            dropped[run.Side] - Mathf.Min(c.Height, PageRow) / 2f - 2f);
                    c.Name.anchoredPosition = new Vector2(span + 48f + text / 2f, dropped[run.Side] - 10f);
                    c.Does.anchoredPosition = new Vector2(span + 48f + text / 2f,
                        dropped[run.Side] - CardName - c.Does.sizeDelta.y / 2f);
                    dropped[run.Side] -= c.Height;
                    c.Shown = true;
                }
            }

            // Cards that were measured but not placed on this page are destroyed so they do not
            // pile up at the origin.
            foreach (Card card in cards.SelectMany(c => c).Where(c => !c.Shown))
            {
                if (card.Icon != null) DestroyImmediate(card.Icon.gameObject);
                DestroyImmediate(card.Name.gameObject);
                DestroyImmediate(card.Does.gameObject);
            }

            // Arrows are drawn only when there is more than one page; they sit 13 units above the
            // card area's bottom edge.
            if (pages > 1) PageArrows(box, width / 2f - CardGap, bottom + 13f, pages);
        }

        private static float Block(List<Card> cards, float gap)
        {
            return FamilyTitle + cards.Sum(c => c.Height) + gap * (cards.Count - 1);
        }

        /// <summary>
        /// Next sits at the right edge, the "n / m" label to its left, and previous further left.
        /// Each button changes page and zeroes the timer, and because page is part of Signature the
        /// next Update redraws.
        /// </summary>
        private void PageArrows(RectTransform box, float right, float y, int pages)
        {
            if (page < pages - 1)
                HaulerUI.Button(box, "›", right - 16f, y, 32f, () =>
                {
                    page++;
                    next = 0f;
                }, height: 26f);
            Text at = HaulerUI.Label(box, LecternCatalog.PageText(page, pages), right - 63f, y, 50f, 26f, 14);
            at.alignment = TextAnchor.MiddleCenter;
            at.color = HaulerPanel.Dim;
            if (page > 0)
                HaulerUI.Button(box, "›", right - 110f, y, 32f, () =>
                {
                    page--;
                    next = 0f;
                }, height: 26f).GetComponentInChildren<Text>().rectTransform.localEulerAngles =
                    new Vector3(0f, 0f, 180f);
        }

        /// <summary>
        /// Returns the y of the strip's top edge, or the box's bottom plus 8 when there are no
        /// targets, so Cards can stop above it.
        /// </summary>
        private static float Targets(RectTransform box, List<WorkGates.Target> targets)
        {
            float foot = -box.sizeDelta.y / 2f + 8f;
            if (targets.Count == 0) return foot;

            List<WorkGates.TargetKind> kinds =
                targets.Select(t => t.Kind).Distinct().ToList();
            // Example: two kinds give 24 + 48 + 8 = 80 units, so the strip is centred 40 above
            // foot.
            float height = TargetTitle + kinds.Count * TargetRow + 8f;
            float width = box.sizeDelta.x - 16f;
            RectTransform group = Rect(box, "Workers can also handle", 0f, foot + height / 2f,
                width, height, new Color(1f, 1f, 1f, 0.05f));

            float center = height / 2f;
            float lo = -width / 2f + CardGap;
            Text title = Left(group, "Workers can also handle", lo, center - 13f, width - 24f,
                13, CardName);
            title.color = HaulerPanel.Dim;

            for (int row = 0; row < kinds.Count; row++)
            {
                float y = center - TargetTitle - row * TargetRow - CardGap;
                float right = lo + 70f;

                Text kind = Left(group, LecternCatalog.TargetLabel(kinds[row]), lo, y, 66f, 13, TargetRow);
                kind.color = FamilyColor;

                // Targets of one kind run left to right on one row; each one moves right by the
                // icon, the text width and an 18-unit gap.
                foreach (WorkGates.Target target in targets
                    .Where(t => t.Kind == kinds[row]))
                {
                    Icon(group, ItemIcon(target.Icon), right + TargetIcon / 2f, y,
                        TargetIcon);
                    Text name = Left(group, target.Name, right + TargetIcon + 4f, y, 160f, 14, TargetRow);
                    // The measured text width is capped at 160, with 60 used when the measurement
                    // comes back as zero.
                    float pitch = Mathf.Min(name.preferredWidth > 0f ? name.preferredWidth : 60f,
                        160f);
                    name.rectTransform.sizeDelta = new Vector2(pitch + 4f, TargetRow);
                    name.rectTransform.anchoredPosition =
                        new Vector2(right + TargetIcon + 4f + (pitch + 4f) / 2f, y);
                    right += TargetIcon + 4f + pitch + FamilyTitle;
                }
            }

            return foot + height;
        }

        private static Text Fit(Text label, int min)
        {
            // Text shrinks as far as min to fit its rect but never grows past its set font size.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = min;
            label.resizeTextMaxSize = label.fontSize;
            return label;
        }

        private void DrawChecklist()
        {
            WorkerDirectory workers = WorkerDirectory.Instance;
            LecternCatalog.Facts facts = new LecternCatalog.Facts
            {
                ProgressKnown = Unlocks.Ready,
                WorkersKnown = workers != null && workers.Known,
                TierOpen = Unlocks.IsTierUnlocked,
                Obtained = Unlocks.IsObtained
            };
            // Rows are counted per worker kind only once the directory reports its data as known.
            if (facts.WorkersKnown)
                foreach (WorkerDirectory.Row row in workers.Rows)
                {
                    facts.Places[row.Kind]++;
                    facts.Living[row.Kind] += row.Living;
                }
            LecternCatalog.StepState[] states = LecternCatalog.Checklist(facts);
            LecternCatalog.Step[] steps = LecternCatalog.Steps;

            RectTransform banner = Panel(0f, 820f, BannerHeight);
            Left(banner, "Suggested next step", -394f, 32f, 300f, 13, CardName).color = HaulerPanel.Dim;
            // IndexOf returns the first step marked Next, or -1 when no step is marked Next.
            int suggested = Array.IndexOf(states, LecternCatalog.StepState.Next);
            if (suggested >= 0)
            {
                Icon(banner, PrefabIcon(steps[suggested].Icon), -366f, -12f, GroupPitch);
                Text goal = Left(banner, steps[suggested].Text, -334f, -12f, 724f, 20, 30f);
                goal.color = Color.yellow;
                Fit(goal, 15);
            }
            else
            {
                // With no Next step, the banner shows completion only if every step is Done;
                // otherwise it shows that data is still pending.
                bool finished = Array.TrueForAll(states, s => s == LecternCatalog.StepState.Done);
                Text goal = Left(banner, finished
                    ? "Every step here is done. Keep exploring: the Progression tab shows what each biome opens."
                    : "Checking…", -394f, -12f, 788f, finished ? 16 : 20, 30f);
                goal.color = finished ? OpenColor : HaulerPanel.Dim;
                Fit(goal, 13);
            }

            float shelf = 506f;
            // The step panel's top edge is 309 - 96 - 12 = 201, leaving a 12-unit gap under the
            // banner.
            RectTransform panel = Panel(0f, 820f, shelf, PanelTop - BannerHeight - 12f);
            var biomes = LecternCatalog.StepBiomes;
            // A group chosen by the player wins over the catalog's default choice.
            int open = openGroup ?? LecternCatalog.OpenGroup(states);

            // Cursor in panel coordinates, starting 4 units below the top edge (506 / 2 - 4 =
            // 249).
            float bottom = shelf / 2f - 4f;
            for (int g = 0; g < biomes.Count; g++)
            {
                int group = g;
                List<int> count = Enumerable.Range(0, steps.Length)
                    .Where(s => steps[s].Biome == biomes[g]).ToList();
                int done = count.Count(s => states[s] == LecternCatalog.StepState.Done);

                RectTransform folding = LecternRow.Add(panel, bottom - TargetIcon, 812f, StepPitch, false,
                    () => { openGroup = open == group ? -1 : group; next = 0f; });
                Text arrow = Left(folding, "›", -394f, 1f, 16f, 20, 30f);
                arrow.alignment = TextAnchor.MiddleCenter;
                if (g == open) arrow.GetComponent<RectTransform>().localEulerAngles = new Vector3(0f, 0f, -90f);
                Left(folding, ProgressionTiers.Name(biomes[g]), -372f, 0f, 400f, 17, 30f);
                Text progress = HaulerUI.Label(folding, LecternCatalog.GroupProgress(done, count.Count), 300f, 0f, 180f, 30f, 13);
                progress.alignment = TextAnchor.MiddleRight;
                progress.color = done >= count.Count ? OpenColor : HaulerPanel.Dim;
                // Each header takes 44 units; steps appear only under the open group, 40 units
                // each, with 6 extra units after the last step.
                bottom -= GroupPitch;
                if (g != open) continue;

                foreach (int step in count)
                {
                    float dropped = bottom - CardName;
                    if (states[step] == LecternCatalog.StepState.Next)
                        Rect(panel, "Suggested", 0f, dropped, 796f, PageRow, SuggestedBand);
                    Checkbox(panel, -362f, dropped,
                        states[step] == LecternCatalog.StepState.Done,
                        states[step] == LecternCatalog.StepState.Checking);
                    Left(panel, steps[step].Text, -342f, dropped, 720f, 15, StepPitch).color =
                        states[step] == LecternCatalog.StepState.Next ? Color.yellow
                        : states[step] == LecternCatalog.StepState.Later ? Color.white
                        : HaulerPanel.Dim;
                    bottom -= StepPitch;
                }
                bottom -= 6f;
            }
        }

        /// <summary>
        /// An 18-unit frame around a 14-unit fill; a grey frame marks an unknown state. A ticked
        /// box gets a tick made of two rotated bars.
        /// </summary>
        private static void Checkbox(Transform parent, float x, float y, bool ticked, bool unknown)
        {
            RectTransform box = Rect(parent, "Checkbox", x, y, FamilyTitle, FamilyTitle,
                unknown ? new Color(0.45f, 0.45f, 0.45f) : new Color(0.85f, 0.82f, 0.74f));
            RectTransform inside = Rect(box, "Inside", 0f, 0f, FamilyGap, FamilyGap,
                ticked ? OpenColor : new Color(0.08f, 0.08f, 0.09f));
            if (!ticked) return;

            Color tick = new Color(0.07f, 0.2f, 0.07f);
            Rect(inside, "Tick", -3f, -1.25f, 6f, 2.4f, tick)
                .localEulerAngles = new Vector3(0f, 0f, -49f);
            Rect(inside, "Tick", 1.5f, 0.25f, 10.3f, 2.4f, tick)
                .localEulerAngles = new Vector3(0f, 0f, 47f);
        }

        /// <summary>
        /// Takes a left edge and passes the matching centre x to HaulerUI.Label.
        /// </summary>
        private static Text Left(Transform parent, string text, float left, float y,
            float width, int size, float height = 46f)
        {
            return HaulerUI.Label(parent, text, left + width / 2f, y, width, height, size);
        }

        private static RectTransform Icon(Transform parent, Sprite sprite, float x, float y,
            float size)
        {
            // Returns null when there is no sprite; callers check Icon for null before moving or
            // destroying it.
            if (sprite == null) return null;
            Image image = HaulerFilterButton.Icon(parent, "Icon", new Vector2(x, y), size);
            image.sprite = sprite;
            return image.rectTransform;
        }

        internal static string DisplayName(string prefab)
        {
            // Uses the piece name first, then the item's shared name, and localizes it when
            // localization is loaded; otherwise it shows the prefab string itself.
            GameObject item = PrefabManager.Instance.GetPrefab(prefab);
            string shared = item == null ? null
                : (item.GetComponent<Piece>()?.m_name
                ?? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name);
            return !string.IsNullOrEmpty(shared)
                ? (Localization.instance == null ? shared : Localization.instance.Localize(shared))
                : prefab;
        }

        private static Sprite PrefabIcon(string prefab)
        {
            GameObject go = PrefabManager.Instance.GetPrefab(prefab);
            if (go == null) return null;
            Piece piece = go.GetComponent<Piece>();
            // A piece uses its own icon; any other prefab goes through HaulerUI.Icon with its item
            // data, which is null when it has no ItemDrop.
            return piece != null ? piece.m_icon : HaulerUI.Icon(go.GetComponent<ItemDrop>()?.m_itemData);
        }

        private static Sprite ItemIcon(string item)
        {
            // Gives no icon when the name is null or ObjectDB is not loaded yet.
            GameObject go = item == null || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(item);
            return go == null ? null : HaulerUI.Icon(go.GetComponent<ItemDrop>()?.m_itemData);
        }

        private void OnDestroy()
        {
            // Clears the static reference only if it still points here, so a newer window is not
            // forgotten.
            if (active == this) active = null;
            HaulerInput.Refresh();
        }

        /// <summary>
        /// Pieces of one placed card. Height is 35 or 50 units; Shown marks cards placed on the
        /// current page so the rest can be destroyed.
        /// </summary>
        private sealed class Card
        {
            internal RectTransform Icon;
            internal RectTransform Name, Does;
            internal float Height;
            internal bool Shown;
        }
    }
}
