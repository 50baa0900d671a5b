/*
 * Builds and runs the control menu for one General spirit. The static Open clears any other
 * selection or panel and sizes the window from the number of station slots to show. Build then
 * creates the widgets once, and Refresh fills them from the spirit's ZDO record. Update re-reads
 * the record every half second and rebuilds the whole panel when the slot count changes. It closes
 * the panel when the player dies, moves away or presses Escape, and re-sends an Open request every
 * two seconds. Button handlers either send a GeneralNetwork.Command tagged with this panel's
 * session Guid, or destroy the panel and hand control to another selection or panel.
 */
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.General
{
    /// <summary>
    /// Control menu anchored to a selected General spirit.
    /// </summary>
    internal sealed class GeneralPanel : MonoBehaviour
    {
        /// <summary>
        /// The one open instance; Close, Visible and SelectedSpirit all go through it, and
        /// OnDestroy clears it only if it still points to this panel.
        /// </summary>
        private static GeneralPanel active;

        private GeneralSpirit worker;
        /// <summary>
        /// Set to the leader's record in Open when the spirit has a team leader; otherwise Refresh
        /// resolves it from the worker on demand.
        /// </summary>
        private ZDO record;
        private GeneralState state;
        /// <summary>
        /// A new Guid for each opening, sent with every command; Refresh treats the panel as
        /// editable only while a lease carries this same session.
        /// </summary>
        private Guid session;
        private Text spirits;
        private Text status;
        private Text workLabel;
        private Text hint;
        private Color workColor;
        private Button work;
        private readonly Text[] rows = new Text[6];
        private readonly Text[] details = new Text[6];
        private readonly Button[] assign = new Button[6];
        private readonly Button[] unassign = new Button[6];
        private float next;
        /// <summary>
        /// Starts at -10 so the Work button is usable at once; Refresh disables it for 0.5 seconds
        /// after each Switch request.
        /// </summary>
        private float sentAt = -10f;
        private float nextLease;
        /// <summary>
        /// Number of station rows built; the default of 3 is the base layout, for which Grow
        /// returns 0.
        /// </summary>
        private int shown = 3;

        /// <summary>
        /// These positions describe the three-row layout; Build moves the upper widgets up and the
        /// lower widgets down by Grow(shown).
        /// </summary>
        internal const float Height = 560f;
        internal const float TitleY = 238f;
        internal const float WorkY = 196f;
        internal const float SpiritsY = 148f;
        internal const float TabY = 106f;
        internal const float HintY = 70f;
        internal const float ListY = -54f;
        internal const float ListHeight = 216f;
        internal const float RowTop = 16f;
        internal const float RowPitch = 70f;
        internal const float RowHeight = 64f;
        internal const float RowWidth = 616f;
        internal const float StatusY = -186f;
        internal const float CloseY = -232f;
        internal const string AssignHint = "Select Assign, then click a station with your command wand.";
        internal const string ChangeHint = "Click a station with your command wand to change its task.";
        internal static readonly Color ListColor = new Color(.04f, .04f, .05f, .78f);
        internal static readonly Color RowColor = new Color(.17f, .14f, .11f, .96f);
        internal static readonly Color RowEdge = new Color(.47f, .39f, .27f, .8f);
        internal static readonly Color Outlined = new Color(1f, .66f, .12f);
        internal static readonly Color Dim = new Color(.8f, .8f, .8f);

        /// <summary>
        /// The row count is the larger of the upgrade station limit and one past the last linked
        /// slot, so linked slots above the limit still appear (as paused); a null state gives 3.
        /// Example: limit 3, last link at index 4 gives 5 rows.
        /// </summary>
        internal static int Shown(GeneralState s)
        {
            return s == null ? 3 : Math.Max(WorkerUpgrades.GeneralStationLimit(s),
                Array.FindLastIndex(s.Tasks, t => t.Station != null) + 1);
        }
        /// <summary>
        /// Half the added height for the rows beyond three. Example: 5 rows gives (5-3)*70*0.5 =
        /// 70, so the window grows by 140, the top widgets move up 70 and the bottom widgets down
        /// 70.
        /// </summary>
        internal static float Grow(int rows)
        {
            return (rows - 3) * RowPitch * .5f;
        }
        internal static bool Visible
        {
            get
            {
                // Also true while the station panel is open, so callers can treat either menu as
                // the open General UI.
                return (active != null && active.isActiveAndEnabled) || GeneralStationPanel.Visible;
            }
        }
        internal static GeneralSpirit SelectedSpirit
        {
            get
            {
                return active != null && active.isActiveAndEnabled
                    ? active.worker : GeneralStationPanel.SelectedSpirit;
            }
        }
        internal static void Close()
        {
            // DestroyImmediate runs OnDestroy right away, so the old panel sends Close and clears
            // active before Open builds a new one.
            if (active) DestroyImmediate(active.gameObject);
        }

        internal static void Open(GeneralSpirit spirit)
        {
            // Does nothing without a spirit, on a headless instance, or before the custom GUI
            // canvas exists.
            if (!spirit || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            GeneralSelection.Cancel();
            HaulerSelection.Cancel();
            FarmCommandWand.Clear();
            Close();
            GeneralStationPanel.Close();
            // The spirit's own record is read first; if it names a leader, the leader's record
            // sets the slot count and is later pinned as this panel's record.
            var probe = GeneralRecord.Read(GeneralRecord.For(spirit));
            var leader = probe != null && probe.Leader != Guid.Empty
                ? GeneralTeam.LeaderRecord(probe) : null;
            var stationCount = Shown(leader != null ? GeneralRecord.Read(leader) : probe);
            // Height grows by 2*Grow, that is, one RowPitch for each row beyond three.
            var root = HaulerUI.Root("Fenvelor General spirit", 700f, Height + 2f * Grow(stationCount));
            active = root.AddComponent<GeneralPanel>();
            active.worker = spirit;
            active.session = Guid.NewGuid();
            active.shown = stationCount;
            HaulerInput.Capture();
            if (leader != null) active.record = leader;
            // If building or the first refresh throws, the half-built root is destroyed (which
            // runs OnDestroy) before the exception is rethrown.
            try
            {
                active.Build();
                active.Refresh();
            }
            catch
            {
                DestroyImmediate(root);
                throw;
            }
        }
        internal static bool OpenStation(GameObject target)
        {
            return GeneralStationPanel.Open(target);
        }

        private void Build()
        {
            var grow = Grow(shown);
            HaulerUI.Label(transform, "Runekeeper Management", 0, TitleY + grow, 620f, 36f,
                24).alignment = TextAnchor.MiddleCenter;
            // Toggles work by sending Switch with the inverse of the current Enabled; before any
            // state has loaded it sends false.
            work = HaulerUI.Button(transform, "Work", 0, WorkY + grow, 290f,
                delegate { Send(GeneralNetwork.Action.Switch, 0, state != null && !state.Enabled); }, 32);
            workLabel = work.GetComponentInChildren<Text>();
            workColor = workLabel.color;
            spirits = HaulerUI.Label(transform, "", 0, SpiritsY + grow, 620f, 44f, 15);

            // Stations is the current tab, so clicking it does nothing; the outline marks it as
            // selected.
            var stations = HaulerUI.Button(transform, "Stations", -80f, TabY + grow, 150f, delegate { }, 30);
            stations.GetComponent<Image>().color = HaulerUI.TabColor;
            var selected = stations.gameObject.AddComponent<Outline>();
            selected.effectColor = Outlined;
            selected.effectDistance = new Vector2(2, -2);
            // The worker is copied to a local before the panel is destroyed, and the cargo panel
            // then opens for it.
            HaulerUI.Button(transform, "Cargo", 80f, TabY + grow, 150f, delegate
            {
                var owner = worker;
                DestroyImmediate(gameObject);
                GeneralCargoPanel.Open(owner);
            }, 30);

            hint = HaulerUI.Label(transform, AssignHint, 0, HintY + grow, 620f, 26f, 15);
            hint.alignment = TextAnchor.MiddleCenter;

            // The list background stays centred at ListY and stretches by 2*grow, so it extends
            // grow above and below, matching rows that start at RowTop+grow.
            Panel(transform, "Station list", 0, ListY, 640f, ListHeight + 2f * grow, ListColor);
            for (int slotIndex = 0; slotIndex < shown; slotIndex++)
            {
                // A per-iteration copy, so each button delegate captures its own slot instead of
                // the single shared loop variable.
                var slot = slotIndex;
                // Example with grow 0: the rows sit at y 16, -54 and -124.
                var y = RowTop + grow - slotIndex * RowPitch;
                var row = Panel(transform, "Station " + (slotIndex + 1), 0, y, RowWidth, RowHeight, RowColor).transform;
                var border = row.gameObject.AddComponent<Outline>();
                border.effectColor = RowEdge;
                border.effectDistance = new Vector2(1, -1);
                rows[slotIndex] = HaulerUI.Label(row, "", -94f, 17f, 400f, 24f, 16);
                details[slotIndex] = HaulerUI.Label(row, "", -94f, -10f, 400f, 38f, 14);
                details[slotIndex].color = Dim;
                assign[slotIndex] = HaulerUI.Button(row, "Assign", 239f, 0, 110f,
                    delegate { Select(slot, GeneralNetwork.Action.LinkStation, GeneralPort.Station); }, 32);
                unassign[slotIndex] = HaulerUI.Button(row, "✕", 276f, 0, 36f,
                    delegate { Send(GeneralNetwork.Action.RemoveStation, slot); }, 32);
                unassign[slotIndex].GetComponentInChildren<Text>().color = HaulerPanel.Cross;
            }

            // Status and Close are pushed down by grow, mirroring the upward shift of the header
            // widgets.
            status = HaulerUI.Label(transform, "Opening Runekeeper...", 0, StatusY - grow, 620f, 28f, 16);
            // Close uses a deferred Destroy, unlike the tab and assign handlers, which use
            // DestroyImmediate before opening something else.
            HaulerUI.Button(transform, "Close", 0, CloseY - grow, 132f, delegate { Destroy(gameObject); }, 38);
        }
        /// <summary>
        /// Background panel with raycasting off, so it never takes clicks meant for the buttons
        /// placed on top of it.
        /// </summary>
        private static Image Panel(Transform parent, string name, float x, float y, float width, float height, Color color)
        {
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            gameObject.transform.SetParent(parent, false);
            var rect = (RectTransform)gameObject.transform;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
            var image = gameObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            // The squared-distance test of 64 closes the panel once the player is more than 8
            // units from the spirit.
            if (!player || player.IsDead() || !worker || !worker.View || !worker.View.IsValid() ||
                worker.GetComponent<Character>().IsDead() || (player.transform.position - worker.transform.position).sqrMagnitude > 64f ||
                Input.GetKeyDown(KeyCode.Escape))
            {
                Destroy(gameObject);
                return;
            }

            // Refresh is throttled to every 0.5 seconds of unscaled time, so a changed time scale
            // does not stall it.
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + .5f;
                Refresh();
                // Rows are created only in Build, so when the slot count changes the panel is
                // rebuilt through Open for the same worker.
                if (state != null && Shown(state) != shown)
                {
                    var owner = worker;
                    DestroyImmediate(gameObject);
                    Open(owner);
                    return;
                }
            }
            // Open is re-sent every two seconds once state is known; Refresh counts the panel as
            // editable only while a lease with this session is active.
            if (state != null && Time.unscaledTime >= nextLease)
            {
                nextLease = Time.unscaledTime + 2f;
                Send(GeneralNetwork.Action.Open);
            }
        }

        private void Refresh()
        {
            // The record is re-resolved from the worker when it is missing or its ZDO is no longer
            // valid.
            if (record == null || !record.IsValid()) record = GeneralRecord.For(worker);
            state = GeneralRecord.Read(record);
            // With no state, the widgets keep their previous text, so the status reads "Opening
            // Runekeeper..." until the first read succeeds.
            if (state == null) return;
            PostWorkButton.Style(work, workLabel, workColor, state.Enabled);
            // The Work button is disabled without a network instance, while a request is pending,
            // or within 0.5 seconds of the last Switch.
            work.interactable = GeneralNetwork.Instance && !state.Pending &&
                Time.unscaledTime - sentAt >= .5f;
            spirits.text = SpiritLines(record, state);
            var lease = FarmWorkerInventory.ReadLease(record);
            var editable = lease != null && lease.Session == session &&
                lease.Active(GeneralNetwork.Now);
            // Status text priority: no matching lease gives the waiting message, then a pending
            // request shows the server status, and otherwise StatusLine is used.
            status.text = !editable ? "Waiting for inventory access; stay close." :
                state.Pending ? PlainStatus.Say(state.Status) : StatusLine(state);
            GeneralBoundary.Preview(state.Identity, state.Home.Position);
            RefreshStations();
        }
        private void RefreshStations()
        {
            var missing = false;
            var allowed = WorkerUpgrades.GeneralStationLimit(state);
            // Indexes state.Tasks for every shown row, including slots that lie beyond the current
            // station limit.
            for (int i = 0; i < shown; i++)
            {
                var slot = state.Tasks[i];
                var linked = slot.Station != null;
                // Slots at or past the upgrade limit are paused. Example: with limit 3, indexes 3
                // and 4 are paused.
                var paused = i >= allowed;
                var station = linked ? slot.Station.Resolve() : null;
                // Set when any empty slot lies within the limit; this chooses between the assign
                // hint and the change hint.
                missing |= !linked && !paused;
                // Slot 0 is always labelled home; otherwise "removal pending" takes precedence
                // over "paused".
                rows[i].text = (i + 1) + ". " + (!linked ? "Empty slot"
                    : ((station ? GeneralStations.Name(station) : "Unavailable structure") +
                    (i == 0 ? " (home)" : slot.Removing ? " (removal pending)" :
                    paused ? " (paused)" : "")));
                var recipe = linked ? GeneralRecipes.Get(station, slot.Recipe) : null;
                // An empty slot shows why it is empty. A linked slot shows its recipe label (or
                // "change queued"/"none") and then either the paused notice, which a pending
                // removal suppresses, or the slot status.
                details[i].text = !linked
                    ? (paused ? "Needs a Runekeeper chime" : "No station yet")
                    : "Task: " + (recipe?.Label ?? (slot.Changing ? "change queued" : "none")) + "\n" +
                      ((paused && !slot.Removing) ? "Paused — needs a Runekeeper chime" :
                       PlainStatus.Say(slot.Status));
                // Assign appears only on empty slots and Unassign only on linked slots other than
                // the home slot 0.
                assign[i].gameObject.SetActive(!linked);
                assign[i].interactable = !paused && !state.Pending &&
                    GeneralNetwork.Instance;
                unassign[i].gameObject.SetActive(linked && i > 0);
                unassign[i].interactable = linked && i > 0 &&
                    !slot.Removing && !state.Pending && GeneralNetwork.Instance;
            }
            hint.text = missing ? AssignHint : ChangeHint;
        }
        internal static string StatusLine(GeneralState s)
        {
            // Empty while work is disabled; otherwise it explains that work pauses while the menu
            // is open.
            return !s.Enabled ? "" :
                "Work paused while this menu is open.";
        }
        internal static string Name(GeneralLink link)
        {
            // A null link reads "not set", and a link that no longer resolves to a station reads
            // "unavailable".
            var station = link?.Resolve();
            return link == null ? "not set" : (station ? GeneralStations.Name(station) : "unavailable");
        }
        internal static string SpiritLines(ZDO record, GeneralState state)
        {
            // The second line comes from the companion record, found by companion id near the home
            // position. Without one, the record's upgrade flag for slot 2 decides between
            // "Joining" and "Empty".
            var text = "Runekeeper 1: " + GeneralSpirit.Activity(state);
            var companion = GeneralRecord.Read(GeneralRecord.Find(
                GeneralTeam.CompanionId(state.Worker), state.Home.Position));
            if (companion != null)
                text += "\nRunekeeper 2: " + (companion.Alive ? GeneralSpirit.Activity(companion) : "Empty");
            else
                text += record != null && record.GetBool("fenvelor.worker.upgrade.active." +
                    2, false) ? "\nRunekeeper 2: Joining" : "\nRunekeeper 2: Empty";
            return text;
        }
        /// <summary>
        /// The state snapshot and worker are captured before the panel is destroyed, then passed to
        /// the wand selection for this slot.
        /// </summary>
        private void Select(int slot, GeneralNetwork.Action action, GeneralPort port)
        {
            var owner = worker;
            var current = state;
            DestroyImmediate(gameObject);
            GeneralSelection.Begin(owner, current, slot, action, port);
        }
        private void Send(GeneralNetwork.Action action, int slot = 0, bool enabled = false)
        {
            // Does nothing, silently, until a state, a record and a network instance are all
            // available.
            if (state == null || record == null || !GeneralNetwork.Instance) return;
            if (action == GeneralNetwork.Action.Switch) sentAt = Time.unscaledTime;
            // Switch, Open and Close use the default slot 0. The station id is the slot's current
            // link, or Guid.Empty when it is empty.
            GeneralNetwork.Instance.Request(new GeneralNetwork.Command
            {
                Action = action,
                Subject = record.m_uid,
                Worker = state.Worker,
                Session = session,
                SettingsRevision = state.SettingsRevision,
                Slot = slot,
                Station = state.Tasks[slot].Station?.Id ?? Guid.Empty,
                Enabled = enabled,
            });
        }
        /// <summary>
        /// Sends Close only if a record was resolved, keeps the boundary preview lingering, clears
        /// active only if it is still this panel, and then refreshes input handling.
        /// </summary>
        private void OnDestroy()
        {
            if (record != null) Send(GeneralNetwork.Action.Close);
            if (state != null) GeneralBoundary.Linger(state.Identity);
            if (active == this) active = null;
            HaulerInput.Refresh();
        }
    }
}
