/*
 * Builds and runs a two-tab window for a lectern: a Progression page with a tier list and the
 * chosen tier's recipes and worker targets, and a Checklist page of steps grouped by biome. Open
 * keeps at most one window through the static active field, captures input, creates the tab and
 * close buttons and shows page 0. Each frame Update closes the window when the player dies, walks
 * off or presses Escape. Every half second it compares a signature string of all displayed state
 * with the last drawn one and rebuilds the whole page when they differ. Row clicks change biome or
 * openGroup and zero the timer so the change shows on the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using Fenvelor.Hauling;
using Fenvelor.Progression;
using UnityEngine;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

namespace Fenvelor.Guide
{
    // Window opened at the Skald's lectern. Two pages, always the same size, so switching never moves the window.
    internal sealed class LecternWindow : MonoBehaviour
    {
        // Geometry, shared by both pages so the window never resizes. Columns are centred on x=0.
        internal const float Width = 860f;
        internal const float Height = 750f;
        /// <summary>
        /// Tabs and the close button sit at +340 and -340, inside the 750-high window's ±375 edges.
        /// </summary>
        internal const float TabY = 340f;
        internal const float CloseY = -340f;
        /// <summary>
        /// A panel's centre is PanelTop minus half its height, so a 614-high panel spans y 309 down
        /// to -305.
        /// </summary>
        internal const float PanelTop = 309f;
        internal const float PanelHeight = 614f;
        internal const float ListWidth = 215f;
        /// <summary>
        /// Vertical distance between biome rows on the left list, which start at y 266.
        /// </summary>
        internal const float BiomePitch = 74f;
        /// <summary>
        /// Also used in Cards as the indent between a column's left edge and its text, so changing
        /// it moves card text too.
        /// </summary>
        internal const float HeaderHeight = 58f;  // title line, subtitle, line
        // Every size and gap on both pages. Keeping them here (not scattered as literals) means the two panels cannot drift apart.
        internal const float FamilyTitle = 18f;
        internal const float CardName = 20f;
        internal const float CardLine = 15f;
        internal const float CardGap = 12f;
        internal const float FamilyGap = 14f;
        internal const float TargetTitle = 24f;
        internal const float TargetRow = 24f;
        internal const float TargetIcon = 22f;
        internal const float BannerHeight = 96f;
        internal const float GroupPitch = 44f;
        internal const float StepPitch = 40f;

        /// <summary>
        /// Tab index 0 draws the progression page and any other index draws the checklist; the tabs
        /// array is sized from this.
        /// </summary>
        internal static readonly string[] TabNames = new[] { "Progression", "Checklist" };
        private static readonly Color BoxColor = new Color(0.06f, 0.07f, 0.08f, 0.8f);
        private static readonly Color OpenColor = new Color(0.56f, 0.82f, 0.56f);
        private static readonly Color FamilyColor = new Color(0.86f, 0.72f, 0.48f);
        private static readonly Color SuggestedBand = new Color(1f, 0.92f, 0.02f, 0.10f);

        /// <summary>
        /// The single open window; Open closes any previous one before setting this, and OnDestroy
        /// clears it.
        /// </summary>
        private static LecternWindow active;
        /// <summary>
        /// The bool cast uses Unity's object test, so a destroyed window reads as not visible.
        /// </summary>
        internal static bool Visible => (bool)active && active.isActiveAndEnabled;

        internal static void Close()
        {
            // Immediate destruction lets Open build the replacement in the same frame; OnDestroy
            // then clears active.
            if ((bool)active) DestroyImmediate(active.gameObject);
        }

        private readonly Button[] tabs = new Button[TabNames.Length];
        private SkaldLectern lectern;
        private GameObject body;
        private int tab;
        /// <summary>
        /// Null means follow the next tier to unlock; a click pins a specific tier.
        /// </summary>
        private Tier? biome;
        /// <summary>
        /// Null uses the catalog's default group; -1 matches no group, so every group is collapsed.
        /// </summary>
        private int? openGroup;
        /// <summary>
        /// Signature of the state the current page was drawn from; next and nextAsk are unscaled
        /// times for the next change check and the next directory request.
        /// </summary>
        private string drawn;
        private float next;
        private float nextAsk;
        /// <summary>
        /// Set after the first draw failure so the log gets one warning per window.
        /// </summary>
        private bool warned;

        internal static void Open(SkaldLectern lectern)
        {
            // No window without a lectern, in headless mode or without the custom GUI layer.
            if (!lectern || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            Close();

            GameObject root = HaulerUI.Root("Fenvelor Skald's lectern", Width, Height);
            active = root.AddComponent<LecternWindow>();
            active.lectern = lectern;
            // Input capture is undone by HaulerInput.Refresh in OnDestroy.
            HaulerInput.Capture();
            // If building fails, the half-built root is destroyed and active cleared before the
            // exception is passed on.
            try { active.Build(); }
            catch { DestroyImmediate(root); active = null; throw; }
        }

        private void Build()
        {
            for (int i = 0; i < TabNames.Length; i++)
            {
                // A per-iteration copy; the lambda would otherwise capture the shared loop
                // variable and see its final value.
                int page = i;
                // x = (i - 0.5) * 160 puts the two tabs at -80 and +80.
                tabs[i] = HaulerUI.Button(transform, TabNames[i], (i - 0.5f) * 160f, TabY, 150f, () => Show(page), 30f);
            }
            HaulerUI.Button(transform, "Close", 0f, CloseY, 132f, () => Destroy(gameObject), 38f);

            // Requests worker data at once; Update repeats the request every 5 seconds while the
            // checklist is shown.
            WorkerDirectory.Instance?.Ask();
            nextAsk = Time.unscaledTime + 5f;
            Show(0);
        }

        private void Show(int t)
        {
            tab = t;
            // Only the selected tab is tinted; the others go back to white.
            for (int i = 0; i < tabs.Length; i++) tabs[i].GetComponent<Image>().color = i == tab ? HaulerUI.TabColor : Color.white;
            Redraw();
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Closes on a dead or missing player, an invalid lectern, a squared distance over 64
            // (8 units, compared without a square root) or Escape.
            if (!player || player.IsDead() || !lectern || !lectern.View || !lectern.View.IsValid()
                || (player.transform.position - lectern.transform.position).sqrMagnitude > 8f * 8f
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Destroy(gameObject);
                return;
            }

            // Worker data is only requested while the checklist tab, which uses it, is showing.
            if (tab == 1 && Time.unscaledTime >= nextAsk)
            {
                nextAsk = Time.unscaledTime + 5f;
                WorkerDirectory.Instance?.Ask();
            }
            // Change checks run at most twice a second; clicks set next to 0 to skip the wait.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            if (Signature() != drawn) Redraw();
        }

        /// <summary>
        /// Joins every input the pages depend on into one string. A null biome or openGroup adds an
        /// empty field, and the directory part is added only on tab 1. RuntimeHelpers.GetHashCode
        /// gives the identity hash of the Rows object, so replacing the list changes the signature
        /// but changing the same list in place does not.
        /// </summary>
        private string Signature()
        {
            WorkerDirectory directory = WorkerDirectory.Instance;
            return tab + "|" + biome + "|" + openGroup + "|" + Unlocks.Ready + "|" + Unlocks.Mask() + "|"
                + (ProgressionNetwork.Current?.Revision ?? -1) + (tab == 1 && directory
                    ? "|" + directory.Known + directory.Unanswered + RuntimeHelpers.GetHashCode(directory.Rows) : "");
        }

        // The dependent page is redrawn from scratch - it holds a handful of widgets and the server may change the underlying data at any moment.
        private void Redraw()
        {
            // Recorded before drawing, so a page that throws is not rebuilt every half second; it
            // is retried only when the signature changes.
            drawn = Signature();
            // Immediate destruction keeps the old and new page widgets from existing together
            // during this frame.
            if (body) DestroyImmediate(body);
            body = new GameObject("Lectern page", typeof(RectTransform));
            body.transform.SetParent(transform, false);
            try { if (tab == 0) DrawProgression(); else DrawChecklist(); }
            catch (Exception e) { if (!warned) { warned = true; Logger.LogWarning("Fenvelor lectern page failed: " + e); } }
        }

        private void DrawProgression()
        {
            // This local shadows the next field, which is why the row lambda writes this.next.
            Tier? next = LecternCatalog.NextTier(Unlocks.IsTierUnlocked);
            // Falls back from the clicked tier to the next tier to unlock, then to Meadows when
            // every tier is open.
            Tier pick = biome ?? next ?? Tier.Meadows;

            // The biome list on the left, the chosen biome's detail on the right.
            RectTransform card = Panel(-302.5f, ListWidth, PanelHeight);

            int row = 0;
            foreach (Tier tier in ProgressionTiers.All)
            {
                bool open = Unlocks.IsTierUnlocked(tier);
                // Marks a tier as next only once unlock data is ready.
                bool nextHere = tier == next && Unlocks.Ready;

                // Rows go down from y 266 in 74-unit steps; clicking pins the tier and forces a
                // redraw on the next frame.
                Component item = LecternRow.Add(card, 266f - row * BiomePitch, 207f, 66f, tier == pick, () => { biome = tier; this.next = 0f; });
                // Row numbers start at 1.
                Left(item.transform, (row + 1) + ".", -94f, 10f, 26f, 15, 24f);
                Left(item.transform, ProgressionTiers.Name(tier), -68f, 10f, 160f, 17, 24f);
                // Green for unlocked, yellow for the next tier, dim for the rest.
                Left(item.transform, LecternCatalog.TierWord(Unlocks.Ready, open, nextHere), -68f, -12f, 160f, 13, CardName).color = open
                    ? OpenColor : nextHere ? Color.yellow : HaulerPanel.Dim;
                row++;
            }

            bool known = Unlocks.IsTierUnlocked(pick);
            const float left = -185f;
            const float right = 410f;
            RectTransform panel = Panel((left + right) * 0.5f, right - left, PanelHeight);
            Header(panel, ProgressionTiers.Name(pick), Color.white,
                LecternCatalog.TierState(Unlocks.Ready, known, pick == next, Unlocks.NeedsText(pick)),
                !known ? (pick == next && Unlocks.Ready ? Color.yellow : HaulerPanel.Dim) : OpenColor);
            // The targets band is laid out first from the panel's bottom. Cards then get the space
            // from under the header (307 - 58 = 249) down to the band's top less a card gap.
            float targets = Targets(panel, WorkGates.TargetsAt(pick));
            Cards(panel, pick, panel.sizeDelta.y * 0.5f - HeaderHeight, targets - CardGap);
        }

        // ------------------------------------------------------- shared panels

        private RectTransform Panel(float x, float width, float height, float top = PanelTop)
        {
            // Panels are placed by their top edge: y = top - height/2.
            return Rect(body.transform, "Panel", x, top - height * 0.5f, width, height, BoxColor);
        }

        private static RectTransform Rect(Transform parent, string name, float x, float y, float width, float height, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, y);
            var image = go.GetComponent<Image>();
            image.color = color;
            // Plain rectangles don't take pointer events, so clicks go to the controls.
            image.raycastTarget = false;
            return rect;
        }

        // The shared look of a panel's heading: a title, a line describing it, and a rule under both - so the two pages can never use different ones.
        private static void Header(RectTransform box, string title, Color titleColor, string line, Color lineColor)
        {
            // Coordinates are relative to the box's centre, so its top is half its height and text
            // is inset 16 on each side.
            float top = box.sizeDelta.y * 0.5f;
            float left = -box.sizeDelta.x * 0.5f + 16f;
            float width = box.sizeDelta.x - 32f;
            Text head = Left(box, title, left, top - FamilyTitle, width, 20, 28f);
            head.color = titleColor;
            Fit(head, 15);
            // An empty subtitle is skipped, but the rule is still drawn 54 below the top.
            if (line.Length > 0)
            {
                Text sub = Left(box, line, left, top - 41f, width, 14, TargetIcon);
                sub.color = lineColor;
                Fit(sub, 12);
            }
            Rect(box, "Line", 0f, top - HeaderHeight + 4f, box.sizeDelta.x - 28f, 1f, HaulerPanel.Line);
        }

        // All of a biome's recipes, grouped by family and laid out in two columns.
        private static void Cards(RectTransform box, Tier tier, float top, float bottom)
        {
            float width = box.sizeDelta.x;
            // For the 595-wide detail panel: columnWidth = 289.5, textWidth = 231.5, x = -289.5.
            float columnWidth = (width - 16f) * 0.5f;
            float textWidth = columnWidth - HeaderHeight;
            float x = -width * 0.5f + 8f;

            List<LecternCatalog.Group> families = LecternCatalog.FamiliesAt(tier);
            if (families.Count == 0)
            {
                Left(box, "Nothing new to make here.", x + 16f, top - 16f, width - 48f, 14, 26f).color = HaulerPanel.Dim;
                return;
            }

            // A family's heading, then its items one below the other, each with a line of what it is for. Every gap and block height is worked out from the same numbers below,
            // so nothing overlaps; the whole layout shrinks as one if it would not fit.
            var headings = new List<RectTransform>();
            var items = new List<List<Card>>();
            foreach (LecternCatalog.Group family in families)
            {
                // Headings and cards are created at the origin and moved once the gap scale is
                // known.
                Text heading = Left(box, family.Name, 0f, 0f, columnWidth - 24f, 13, FamilyTitle);
                heading.color = FamilyColor;
                headings.Add(((Text)heading).rectTransform);

                var cards = new List<Card>();
                foreach (LecternCatalog.Entry entry in family.Entries)
                {
                    Text nameText = Fit(Left(box, DisplayName(entry.Prefab), 0f, 0f, textWidth, 15, CardName), 12);
                    Text does = Left(box, entry.Does, 0f, 0f, textWidth, 13, 32f);
                    does.alignment = TextAnchor.UpperLeft;
                    does.color = HaulerPanel.Dim;
                    // Measured before Fit turns on best fit: a preferred height over 22.5 counts
                    // as two lines, so a card is 20 + 15 = 35 or 20 + 30 = 50 high.
                    int lines = does.preferredHeight > CardLine * 1.5f ? 2 : 1;
                    Fit(does, 11);
                    cards.Add(new Card { Icon = Icon(box, PrefabIcon(entry.Prefab), 0f, 0f, 32f), Name = nameText.rectTransform,
                        Does = does.rectTransform, Height = CardName + lines * CardLine });
                }
                items.Add(cards);
            }

            // Only the card and family gaps are scaled; headings and card heights stay fixed.
            // Tries scales 1.0, 0.9 … 0.2. If none fits, the loop ends near 0.1 and keeps the
            // split from the 0.2 try.
            float scale = 1f, space = top - bottom;
            int rule = 0;
            while (scale > 0.15f)
            {
                // Split the families into two columns and check that the taller one fits.
                var blocks = items.Select(cards => Block(cards, CardGap * scale)).ToList();
                // Families before rule go in the left column, the rest in the right.
                rule = LecternCatalog.Split(blocks, FamilyGap * scale);

                // Fits when the taller column is no higher than the space between top and bottom.
                bool fits = Mathf.Max(LecternCatalog.Column(blocks, 0, rule, FamilyGap * scale), LecternCatalog.Column(blocks, rule, blocks.Count, FamilyGap * scale)) <= space;
                if (fits) break;
                scale -= 0.1f;
            }

            for (int column = 0; column < 2; column++)
            {
                float cardLeft = x + column * columnWidth;
                float y = top;
                for (int f = column == 0 ? 0 : rule; f < (column == 0 ? rule : items.Count); f++)
                {
                    // Family gaps go only between families; the first in a column starts right at
                    // top.
                    if (y < top) y -= FamilyGap * scale;
                    // Labels are positioned by centre, so half the width is added to put the
                    // heading's left edge 12 inside the column.
                    headings[f].anchoredPosition = new Vector2(cardLeft + CardGap + headings[f].sizeDelta.x * 0.5f, y - FamilyTitle * 0.5f);
                    y -= FamilyTitle;
                    for (int i = 0; i < items[f].Count; i++)
                    {
                        Card it = items[f][i];
                        if (i > 0) y -= CardGap * scale;
                        // Icons may be null when no sprite was found. The icon centre sits half
                        // the card height below its top, capped at 34: a 50-high card puts it at y
                        // - 17 - 2.
                        if (it.Icon) it.Icon.anchoredPosition = new Vector2(cardLeft + 24f, y - Mathf.Min(it.Height, 34f) * 0.5f - 2f);
                        it.Name.anchoredPosition = new Vector2(cardLeft + 48f + textWidth * 0.5f, y - CardName * 0.5f);
                        // The description hangs under the name by half its own 32-unit height.
                        it.Does.anchoredPosition = new Vector2(cardLeft + 48f + textWidth * 0.5f, y - CardName - it.Does.sizeDelta.y * 0.5f);
                        y -= it.Height;
                    }
                }
            }
        }

        /// <summary>
        /// Example: three cards of 35 with a 12 gap give 18 + 105 + 24 = 147.
        /// </summary>
        private static float Block(List<Card> cards, float gap) => FamilyTitle + cards.Sum(c => c.Height) + gap * (cards.Count - 1);

        // What workers can take over from this biome - the tools, armour and gear they could make if you supplied the materials, and the foods they could cook. Banded with its own tint so it reads as something different from the recipes above it. Returns the y it stops at.
        private static float Targets(RectTransform box, List<WorkGates.Target> targets)
        {
            // The band's bottom edge sits 8 above the box's bottom; with no targets that y is
            // returned unchanged.
            float bottom = -box.sizeDelta.y * 0.5f + 8f;
            if (targets.Count == 0) return bottom;

            List<WorkGates.TargetKind> kinds = targets.Select(t => t.Kind).Distinct().ToList();
            // One row per distinct kind: two kinds give 24 + 48 + 8 = 80.
            float height = TargetTitle + kinds.Count * TargetRow + 8f;
            float width = box.sizeDelta.x - 16f;
            RectTransform band = Rect(box, "Workers can also handle", 0f, bottom + height * 0.5f, width, height, new Color(1f, 1f, 1f, 0.05f));
            float top = height * 0.5f;
            float left = -width * 0.5f + CardGap;

            Left(band, "Workers can also handle", left, top - 13f, width - TargetTitle, 13, CardName).color = HaulerPanel.Dim;
            for (int k = 0; k < kinds.Count; k++)
            {
                // Each kind's row sits 24 below the title, plus 24 per earlier kind and a 12
                // offset.
                float rowY = top - TargetTitle - k * TargetRow - CardGap;
                float x = left + 70f;
                Left(band, LecternCatalog.TargetLabel(kinds[k]), left, rowY, 66f, 13, 24f).color = FamilyColor;
                // Targets of one kind run left to right; x moves past icon, label and spacing (26
                // + w + 18).
                foreach (WorkGates.Target t in targets.Where(t => t.Kind == kinds[k]))
                {
                    Icon(band, ItemIcon(t.Icon), x + 11f, rowY, TargetIcon);
                    Text label = Left(band, t.Name, x + TargetIcon + 4, rowY, 160, 14, 24f);
                    // The label is sized to its preferred width, 60 when that measures 0, at most
                    // 160.
                    float w = Mathf.Min(label.preferredWidth > 0 ? label.preferredWidth : 60, 160);
                    label.rectTransform.sizeDelta = new Vector2(w + 4, 24f);
                    label.rectTransform.anchoredPosition = new Vector2(x + TargetIcon + 4 + (w + 4) * 0.5f, rowY);
                    x += 26 + w + FamilyTitle;
                }
            }
            return bottom + height;
        }

        // A text that only gets smaller when it must, so a long prefab name cannot be clipped.
        private static Text Fit(Text label, int min)
        {
            // The maximum is the current font size, so best fit can only shrink the text, down to
            // min.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = min;
            label.resizeTextMaxSize = label.fontSize;
            return label;
        }

        private void DrawChecklist()
        {
            WorkerDirectory directory = WorkerDirectory.Instance;
            var facts = new LecternCatalog.Facts
            {
                ProgressKnown = Unlocks.Ready,
                WorkersKnown = directory && directory.Known,
                TierOpen = Unlocks.IsTierUnlocked,
                Obtained = Unlocks.IsObtained,
            };
            // Counts places per worker kind and sums their living workers; skipped until the
            // directory reports it knows its data.
            if (facts.WorkersKnown) foreach (WorkerDirectory.Row row in directory.Rows) { facts.Places[row.Kind]++; facts.Living[row.Kind] += row.Living; }
            // One state per step, matched to Steps by index.
            LecternCatalog.StepState[] states = LecternCatalog.Checklist(facts);
            LecternCatalog.Step[] steps = LecternCatalog.Steps;

            RectTransform band = Panel(0f, 820f, BannerHeight);
            Text banner = Left(band, "Suggested next step", -394f, 32f, 300f, 13, CardName);
            banner.color = HaulerPanel.Dim;
            // The banner suggests the first step in the Next state.
            int next = Array.IndexOf(states, LecternCatalog.StepState.Next);
            if (next >= 0)
            {
                Icon(band, PrefabIcon(steps[next].Icon), -366f, -12f, GroupPitch);
                Text text = Left(band, steps[next].Text, -334f, -12f, 724f, 20, 30f);
                text.color = Color.yellow;
                Fit(text, 15);
            }
            else
            {
                // With no Next step, the finished message appears only when every state is Done;
                // otherwise it shows that results are still pending.
                bool everything = states.All(s => s == LecternCatalog.StepState.Done);
                Text finished = Left(band, everything ? "Every step here is done. Keep exploring: the Progression tab shows what each biome opens."
                    : "Checking…", -394f, -12f, 788f, everything ? 16 : 20, 30f);
                finished.color = everything ? OpenColor : HaulerPanel.Dim;
                Fit(finished, 13);
            }

            const float bodyWidth = 820f;
            const float bodyHeight = 506f;
            // The banner spans y 309 to 213; this body starts 12 lower at 201 and runs to -305.
            RectTransform panel = Panel(0f, bodyWidth, bodyHeight, 201f);
            List<Tier> biomes = LecternCatalog.StepBiomes;
            // Once a row is clicked, openGroup stays set and the catalog's default group is no
            // longer used.
            int open = openGroup ?? LecternCatalog.OpenGroup(states);
            float y = bodyHeight * 0.5f - 4f;
            for (int g = 0; g < biomes.Count; g++)
            {
                int group = g;
                // Indices of this biome's steps, in Steps order.
                List<int> mine = Enumerable.Range(0, steps.Length).Where(s => steps[s].Biome == biomes[g]).ToList();
                int done = mine.Count(s => states[s] == LecternCatalog.StepState.Done);

                Component row = LecternRow.Add(panel, y - TargetIcon, bodyWidth - 8f, StepPitch,
                    false, () => { openGroup = open == group ? -1 : group; this.next = 0f; });
                Text arrow = Left(row.transform, "›", -394f, 1f, 16f, 20, 30f);
                arrow.alignment = TextAnchor.MiddleCenter;
                // The arrow turns to point down on the expanded group.
                if (g == open) arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, -90f);
                Left(row.transform, ProgressionTiers.Name(biomes[g]), -372f, 0f, 400f, 17, 30f);
                Text progress = HaulerUI.Label(row.transform, LecternCatalog.GroupProgress(done, mine.Count), 300f, 0f, 180f, 30f, 13);
                progress.alignment = TextAnchor.MiddleRight;
                // Green once all steps are done; a group with no steps also counts as complete.
                progress.color = done >= mine.Count ? OpenColor : HaulerPanel.Dim;
                y -= GroupPitch;

                if (g != open) continue;
                foreach (int i in mine)
                {
                    // Each step row's centre is 20 below the running y, and rows are 40 apart.
                    float rowTop = y - CardName;
                    // The suggested step gets a faint yellow band behind its row.
                    if (states[i] == LecternCatalog.StepState.Next) Rect(panel, "Suggested", 0f, rowTop, bodyWidth - 24f, 34f, SuggestedBand);
                    Checkbox(panel, -362f, rowTop, states[i] == LecternCatalog.StepState.Done, states[i] == LecternCatalog.StepState.Checking);
                    Text label = Left(panel, steps[i].Text, -342f, rowTop, 720f, 15, StepPitch);
                    label.color = states[i] == LecternCatalog.StepState.Next ? Color.yellow : states[i] == LecternCatalog.StepState.Later ? Color.white : HaulerPanel.Dim;
                    y -= StepPitch;
                }
                // Half a card gap separates an expanded group from the next header.
                y -= CardGap * 0.5f;
            }
        }

        // A small box, ticked when the server says the step is done, empty when it is not, and grey-edged while it is still asking.
        private static void Checkbox(Transform parent, float x, float y, bool ticked, bool unknown)
        {
            // An 18-unit frame, grey while the state is still being checked, around a 14-unit
            // square that is green when ticked.
            RectTransform box = Rect(parent, "Checkbox", x, y, FamilyTitle, FamilyTitle, unknown ? new Color(0.45f, 0.45f, 0.45f) : new Color(0.85f, 0.82f, 0.74f));
            RectTransform mark = Rect(box, "Inside", 0f, 0f, FamilyGap, FamilyGap, ticked ? OpenColor : new Color(0.08f, 0.08f, 0.09f));
            if (!ticked) return;

            Color tick = new Color(0.07f, 0.2f, 0.07f);
            // The tick is two thin bars rotated opposite ways inside the inner square.
            Transform shorter = Rect(mark, "Tick", -3f, -1.25f, 6f, 2.4f, tick).transform;
            shorter.localEulerAngles = new Vector3(0f, 0f, -49f);
            Transform longer = Rect(mark, "Tick", 1.5f, 0.25f, 10.3f, 2.4f, tick).transform;
            longer.localEulerAngles = new Vector3(0f, 0f, 47f);
        }

        // --------------------------------------------------------------- helpers

        private static Text Left(Transform parent, string text, float left, float y, float width, int size, float height = 46f)
            => HaulerUI.Label(parent, text, left + width * 0.5f, y, width, height, size);

        private static RectTransform Icon(Transform parent, Sprite sprite, float x, float y, float size)
        {
            // No sprite means no icon widget; callers get null and must check it.
            if (!sprite) return null;
            Image image = HaulerFilterButton.Icon(parent, "Icon", new Vector2(x, y), size);
            image.sprite = sprite;
            return image.rectTransform;
        }

        // The prefab's name, through its localised token - nothing about the lectern hardcodes a Norwegian word.
        internal static string DisplayName(string prefab)
        {
            GameObject resolved = PrefabManager.Instance.GetPrefab(prefab);
            // Uses the piece's name token first, then the item's shared name; with neither, the
            // prefab id itself is shown.
            string raw = resolved ? resolved.GetComponent<Piece>()?.m_name ?? resolved.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
            if (string.IsNullOrEmpty(raw)) return prefab;
            // Without a localisation instance the raw token is returned.
            return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
        }

        private static Sprite PrefabIcon(string prefab)
        {
            GameObject resolved = PrefabManager.Instance.GetPrefab(prefab);
            if (!resolved) return null;
            Piece piece = resolved.GetComponent<Piece>();
            // Pieces use their own icon; other prefabs use their item's icon via HaulerUI.
            return piece ? piece.m_icon : HaulerUI.Icon(resolved.GetComponent<ItemDrop>()?.m_itemData);
        }

        private static Sprite ItemIcon(string item)
        {
            // Looks the name up in ObjectDB; returns no sprite when it is null or ObjectDB isn't
            // loaded.
            GameObject resolved = item != null && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            return resolved ? HaulerUI.Icon(resolved.GetComponent<ItemDrop>()?.m_itemData) : null;
        }

        private void OnDestroy()
        {
            // Clears the static only if it still points at this window, so a newer window's
            // reference is kept.
            if (active == this) active = null;
            HaulerInput.Refresh();
        }

        /// <summary>
        /// Widgets of one recipe entry, kept so Cards can place them after the scale is chosen;
        /// Height is the unscaled block height.
        /// </summary>
        private sealed class Card
        {
            internal RectTransform Icon;
            internal RectTransform Name;
            internal RectTransform Does;
            internal float Height;
        }
    }
}
