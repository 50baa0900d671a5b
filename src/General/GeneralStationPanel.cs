/*
 * Shows and edits one station worked by a Runekeeper: its recipe task, its source chest, either
 * one destination or up to three kiln destinations, and the station's fuel. Open resolves the
 * clicked station, finds the worker state and the task slot that holds it, then builds the panel
 * once; Update refreshes it every half second and renews an access lease every two seconds. Edits
 * are never written to the record here: each becomes a GeneralNetwork command stamped with the
 * worker record, a per-panel session, the settings revision, the slot and the station id. Assign
 * buttons close the panel and hand over to a wand selection, and Tray hands over to the tray
 * panel. Layout offsets are recorded against the top or bottom edge and applied once the panel
 * height is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.General
{
    /// <summary>Panel for one station a Runekeeper works: its task, source, destinations and fuel.</summary>
    internal sealed class GeneralStationPanel : MonoBehaviour
    {
        /// <summary>
        /// The single open panel. Open closes any earlier one before assigning this, and OnDestroy
        /// clears it only while it still points at the instance being destroyed.
        /// </summary>
        private static GeneralStationPanel active;
        private GeneralSpirit worker;
        /// <summary>
        /// The worker's record. Refresh fetches it again through GeneralRecord.For(worker) whenever
        /// it is null or no longer valid.
        /// </summary>
        private ZDO record;
        private GeneralState state;
        /// <summary>
        /// A new Guid for each opening. It is sent with every command and compared against the
        /// stored lease, so the status line only counts access as held when the lease belongs to
        /// this panel.
        /// </summary>
        private Guid session;
        /// <summary>
        /// The station id captured at open. Refresh closes the panel when the task at slot no
        /// longer names this station, and every command carries it so the network can check the
        /// slot still means the same station.
        /// </summary>
        private Guid stationContext;
        /// <summary>
        /// Index into state.Tasks. Slot 0 is labelled "(home)" and cannot be unassigned from here,
        /// because the Unassign button is hidden for it.
        /// </summary>
        private int slot;
        private Text title;
        private Text spirits;
        private Text status;
        private Text workLabel;
        private Text note;
        private Color workColor;
        private Button work;
        private Button setTask;
        private Button clearTask;
        private Button unassignStation;
        private Button trayButton;
        private Side source;
        private Side output;
        private Side fuel;
        /// <summary>
        /// Fuel prefab and capacity reported by GeneralStations.FuelItem; when fuelItem is null no
        /// fuel panel is built and RefreshFuel does nothing.
        /// </summary>
        private ItemDrop fuelItem;
        private int fuelMax;
        private InputField search;
        private Dropdown choices;
        private Dropdown alternatives;
        private Button[] tabs;
        /// <summary>
        /// The native task window. When it is null the panel uses the plain layout with the choices
        /// dropdown, and Pick, Material, ShowDetail and UpdateAlternative all branch on this.
        /// </summary>
        private GeneralTaskWindow window;
        /// <summary>
        /// Full panel height: Header plus the height returned by the task builder plus Footer.
        /// ShowPage applies it.
        /// </summary>
        private float taskHeight;
        /// <summary>
        /// Zero when previewing or when GeneralTaskWindow.Usable rejects the size; Build creates
        /// the window only when this is non-zero.
        /// </summary>
        private Vector2 nativeSize;
        /// <summary>
        /// Selected row in window mode. In list mode Pick reads the choices dropdown instead.
        /// </summary>
        private int pick;
        /// <summary>
        /// Index into materials chosen through the window's ingredient slots. materialFor is the
        /// recipe id it was last reset for, so a refresh of the same recipe keeps the choice.
        /// </summary>
        private int material;
        private string materialFor;
        /// <summary>
        /// Set just before a Search caused by a replicated or gate change so the previously picked
        /// recipe is found again in the rebuilt list; Search clears it after one use.
        /// </summary>
        private bool keepSelection;
        /// <summary>
        /// Unscaled-time deadlines: next for the half-second Refresh, nextLease for the two-second
        /// Open command, nextDetail for the two-second detail redraw, nextFeeders for the
        /// two-second feeder scan.
        /// </summary>
        private float next;
        private float nextLease;
        private float nextDetail;
        private float nextFeeders;
        /// <summary>
        /// The Set button's original label colour, captured once on the first RefreshSet so it can
        /// be restored after the gold "Task set" state.
        /// </summary>
        private Color setColor;
        private bool setColored;

        /// <summary>
        /// Layout heights in panel units: the area above the task page, the area below it, and the
        /// search row. Header must match the -190 offset where Build places the task page.
        /// </summary>
        internal const float Header = 190f;
        internal const float Footer = 100f;
        internal const float SearchRow = 44f;
        /// <summary>
        /// Side panel geometry. SideY and FuelY are offsets from the top edge, so the fuel panel
        /// sits below the source panel on the left.
        /// </summary>
        internal const float SideWidth = 250f;
        internal const float SideHeight = 300f;
        internal const float SideGap = 70f;
        internal const float SideY = -330f;
        internal const float FuelHeight = 210f;
        internal const float FuelY = -605f;
        internal const string SourceHint = "Select Assign, then click a chest with your command wand.";
        internal const string OutputHint = "Select Assign, then click a chest or station with your command wand.";
        /// <summary>
        /// Widgets of one side panel. Source and single destination fill every field; the fuel
        /// panel leaves Assign and Clear null.
        /// </summary>
        private sealed class Side
        {
            internal Text Name;
            internal Text Detail;
            internal Image Icon;
            internal Image Arrow;
            internal Button Assign;
            internal Button Clear;
        }

        /// <summary>
        /// Widgets of the three-row destinations panel used for kilns; each array has one entry per
        /// row.
        /// </summary>
        private sealed class Rows
        {
            internal Image[] Icons;
            internal Image[] Slots;
            internal Text[] Names;
            internal Text[] Details;
            internal Button[] Crosses;
            internal Button Add;
            internal Text Hint;
            internal Image Arrow;
        }
        private Rows outputs;
        /// <summary>
        /// Arrow colours: Flow when the linked target is reachable and usable, NoFlow (grey, partly
        /// transparent) otherwise.
        /// </summary>
        internal static readonly Color Flow = new Color(1f, 0.66f, 0.12f);
        internal static readonly Color NoFlow = new Color(0.55f, 0.55f, 0.55f, 0.7f);
        internal static readonly Color Gold = new Color(1f, 0.82f, 0.35f);

        private readonly GameObject[] pages = new GameObject[1];
        /// <summary>
        /// Starts at 700 and is widened by BuildWindowTask to fit the native window. BuildSide,
        /// BuildDestinations and BuildFuel read it, so they must run after the task page is built.
        /// </summary>
        private float width = 700f;
        // Parts placed from the top or bottom edge once the panel height is known.
        private readonly List<(RectTransform part, float y)> fromTop = new(), fromBottom = new();
        private List<GeneralRecipe> recipes = new List<GeneralRecipe>();
        private List<GateState> gates = new List<GateState>();
        private List<string> materials = new List<string>();
        private string searchText = "";
        /// <summary>
        /// Both start at -1 so the first Refresh sees a change. GateVersion also returns -1 while
        /// unlocks are not ready, so no extra Search runs until they are.
        /// </summary>
        private long taskRevision = -1L;
        private long gateVersion = -1L;
        /// <summary>
        /// Starts ten seconds in the past so the Work button passes the half-second cooldown check
        /// immediately.
        /// </summary>
        private float sentAt = -10f;

        internal const string AddHint = "Select + Add, then click a station or chest with your command wand. The station with the least fuel gets Coal first; chests take what is left.";

        // Built procedurally and hidden from scene saving so it survives scene changes.
        private static Sprite arrowSprite;

        /// <summary>
        /// Unity's bool conversion makes a destroyed panel count as absent, so this is false once
        /// it is gone.
        /// </summary>
        internal static bool Visible => active && active.isActiveAndEnabled;

        /// <summary>
        /// The worker of the open panel, or null when no panel is shown.
        /// </summary>
        internal static GeneralSpirit SelectedSpirit => Visible ? active.worker : null;

        /// <summary>
        /// DestroyImmediate runs OnDestroy at once, so the Close command is sent and active cleared
        /// before Open installs a new panel in the same frame.
        /// </summary>
        internal static void Close()
        {
            if (active) DestroyImmediate(active.gameObject);
        }

        internal static ItemDrop ItemPrefab(string prefab)
        {
            // Returns null when ObjectDB is not ready, the prefab is unknown, or it has no
            // ItemDrop.
            return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        }

        // The right-clicked station owns this panel; another target simply opens another one.
        internal static bool Open(GameObject target)
        {
            // Returns false only when the target is not an eligible station; every other outcome,
            // including the explanatory messages, returns true to mark the click as handled.
            GameObject station = GeneralStations.Root(target);
            if (!station || !GeneralStations.Eligible(station)) return false;
            // A hauler or farm worker selection cannot target stations, so the player is told
            // instead of opening the panel.
            if (HaulerSelection.Active || FarmCommandWand.SelectedSpirit)
            {
                GeneralNetwork.Say("Only Runekeepers can deliver into stations. Pick a chest for this worker.");
                return true;
            }
            ZDO station_record = station.GetComponent<ZNetView>()?.GetZDO();
            ZDO record = GeneralRecord.Assigned(station_record);
            GeneralState state = GeneralRecord.Read(record);
            // Finds the task whose station matches the clicked station's record; -1 when the
            // station is not assigned to this worker.
            int index = state == null ? -1 : Array.FindIndex(state.Tasks, task =>
                task.Station != null && task.Station.Matches(station_record));
            GeneralSpirit worker = state == null ? null :
                FarmRecoveryRecord.Instance<GeneralSpirit>(GeneralRecord.Worker(state));
            // Needs a matching task, a live worker instance and a state marked alive before
            // anything is built.
            if (index < 0 || !worker || !state.Alive)
            {
                GeneralNetwork.Say("No Runekeeper works this station yet. Click a Runekeeper with the wand, then click this station to add it.");
                return true;
            }
            // Without a GUI front, for example on a headless server, the click is consumed without
            // building anything.
            if (GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return true;
            // Cancels other selections and closes other panels so only this panel holds input.
            GeneralSelection.Cancel();
            HaulerSelection.Cancel();
            FarmCommandWand.Clear();
            GeneralPanel.Close();
            Close();
            // Preview mode skips the native window; a size rejected by Usable falls back to the
            // list layout.
            Vector2 native = FarmUI.Preview ? Vector2.zero : GeneralTaskWindow.NativeSize();
            bool fit = GeneralTaskWindow.Usable(native);
            GameObject root = HaulerUI.Root("Fenvelor General station", 700f, Header + Footer);
            active = root.AddComponent<GeneralStationPanel>();
            active.worker = worker;
            active.record = record;
            active.state = state;
            active.slot = index;
            active.nativeSize = fit ? native : Vector2.zero;
            // Station id is captured now so later refreshes can tell whether the slot still holds
            // the same station.
            active.stationContext = state.Tasks[index].Station.Id;
            active.session = Guid.NewGuid();
            HaulerInput.Capture();
            // If building fails the root is destroyed and the exception rethrown. Destroying runs
            // OnDestroy, which sends Close because record is already set.
            try { active.Build(); active.Refresh(); }
            catch { DestroyImmediate(root); throw; }
            return true;
        }

        /// <summary>
        /// Task at the stored slot of the latest state. Callers rely on Refresh having closed the
        /// panel when this slot no longer matches.
        /// </summary>
        private GeneralTask Task => state.Tasks[slot];
        /// <summary>
        /// Selected recipe index: the window's pick, else the list dropdown's value, else 0.
        /// </summary>
        private int Pick => window != null ? pick : choices ? choices.value : 0;
        /// <summary>
        /// Chosen ingredient prefab, or "" when the recipe has none. In window mode with the
        /// dropdown hidden the slot choice is used, otherwise the dropdown value; both are clamped,
        /// so with two materials an index of 5 reads the second.
        /// </summary>
        private string Material => materials.Count == 0 ? ""
            : window != null && !alternatives.gameObject.activeSelf
                ? materials[Mathf.Clamp(material, 0, materials.Count - 1)]
                : materials[Mathf.Clamp(alternatives.value, 0, materials.Count - 1)];

        private void Build()
        {
            GameObject station = Task.Station?.Resolve();
            // Example: a station in slot 0 named "Forge" gives "Forge · station 1 (home)"; slot 2
            // gives "Forge · station 3".
            title = HaulerUI.Label(transform, (station ? GeneralStations.Name(station) : "Station")
                + " · station " + (slot + 1) + (slot == 0 ? " (home)" : ""), 0f, 0f, 620f, 36f, 24);
            Top(title, -34f);

            // Work toggles the worker: it sends Switch with the opposite of the current Enabled,
            // or false when state is null.
            work = HaulerUI.Button(transform, "Work", 0f, 0f, 290f,
                () => Send(GeneralNetwork.Action.Switch, !(state?.Enabled ?? true)), 32f);
            workLabel = work.GetComponentInChildren<Text>();
            workColor = workLabel.color;
            Top(work, -76f);
            spirits = HaulerUI.Label(transform, "", 0f, 0f, 620f, SearchRow, 15);
            Top(spirits, -120f);
            pages[0] = new GameObject("Task", typeof(RectTransform));
            pages[0].transform.SetParent(transform, false);
            Top(pages[0].transform, -190f);
            tabs = new[] { HaulerUI.Button(transform, "Task", -81f, 0f, 150f, () => ShowPage(0), 30f) };
            Top(tabs[0], -162f);
            trayButton = HaulerUI.Button(transform, "Tray", 81f, 0f, 150f, OpenTray, 30f);
            Top(trayButton, -162f);

            Transform page = pages[0].transform;
            // The window is only created when Open accepted a native size; the task builder chosen
            // here also sets search, setTask, clearTask, alternatives and note.
            if (nativeSize != Vector2.zero) window = GeneralTaskWindow.Create(page, Vector2.zero);
            taskHeight = Header + (window != null ? BuildWindowTask(page) : BuildListTask(page)) + Footer;

            // Source sits left of the task area (at = -1) and always selects a chest.
            source = BuildSide("Source", -1,
                () => Select(GeneralNetwork.Action.LinkSource, GeneralPort.Chest),
                () => Send(GeneralNetwork.Action.ClearSource));
            // Kilns get the three-row destinations panel; every other station gets one destination
            // side that selects a station port.
            if (GeneralOutput.Kiln(station ? station.GetComponent<Smelter>() : null))
                outputs = BuildDestinations();
            else
                output = BuildSide("Destination", 1,
                    () => Select(GeneralNetwork.Action.LinkDestination, GeneralPort.Station),
                    () => Send(GeneralNetwork.Action.ClearDestination));
            fuelItem = GeneralStations.FuelItem(station, out fuelMax);
            if (fuelItem) fuel = BuildFuel();

            status = HaulerUI.Label(transform, "Opening station...", 0f, 0f, 620f, 28f, 16);
            Bottom(status, 80f);
            unassignStation = HaulerUI.Button(transform, "Unassign station", -90f, 0f, 170f,
                () => Send(GeneralNetwork.Action.RemoveStation), 38f);
            Bottom(unassignStation, 38f);
            // The home station cannot be unassigned, so its button is hidden and the Close button
            // moves to the centre.
            unassignStation.gameObject.SetActive(slot > 0);
            Bottom(HaulerUI.Button(transform, "Close", slot == 0 ? 0 : 90, 0f, 132f,
                () => Destroy(gameObject), 38f), 38f);
            title.rectTransform.sizeDelta = new Vector2(width - 80f, 36f);
            // Shrinks the panel to fit the screen but never enlarges it. Example: width 700 on a
            // 1280-wide screen gives 1280 / 1380, about 0.93, unless the height ratio is smaller.
            transform.localScale = Vector3.one * Mathf.Min(1f,
                Mathf.Min(Screen.width / (width + 640f + 40f), Screen.height / (taskHeight + 40f)));
            // Added last so building the input with its saved text does not start a search before
            // the lists exist.
            search.onValueChanged.AddListener(_ => Search());
            // Applies the recorded top and bottom offsets now that taskHeight and width are final.
            ShowPage(0);
        }

        // Adjust panel-local coordinates without needing Unity anchor objects.
        private void Top(Component part, float y) => fromTop.Add(((RectTransform)part.transform, y));
        private void Bottom(Component part, float y) => fromBottom.Add(((RectTransform)part.transform, y));

        /// <summary>
        /// A small cross button in the shared cross colour, used for clearing links.
        /// </summary>
        private static Button Cross(Transform parent, float x, float y, Action clicked)
        {
            Button button = HaulerUI.Button(parent, "\u2715", x, y, 36f, clicked, 32f);
            button.GetComponentInChildren<Text>().color = HaulerPanel.Cross;
            return button;
        }

        /// <summary>
        /// Builds one wood side panel. Its x is at × (width / 2 + SideGap + SideWidth / 2); with
        /// width 700 that is ±545, and the arrow goes at ±385 between it and the task area.
        /// </summary>
        private Side BuildSide(string heading, int at, Action assign, Action clear)
        {
            float x = at * (width / 2f + SideGap + SideWidth / 2f);
            Transform panel = FarmUI.Instance.CreateWoodpanel(transform, new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), new Vector2(x, 0f), SideWidth, SideHeight, false).transform;
            panel.name = heading + " panel";
            Top(panel, SideY);
            HaulerUI.Label(panel, heading, 0f, 122f, SideWidth - 24f, 32f, 20).alignment =
                TextAnchor.MiddleCenter;
            // A dark square behind the icon so an empty link still shows a slot.
            Picture(panel, "Slot", 0f, 62f, 64f).color = new Color(.06f, .07f, .08f, .8f);
            Side side = new Side { Icon = Picture(panel, "Icon", 0f, 62f, 56f) };
            side.Name = HaulerUI.Label(panel, "", 0f, 4f, SideWidth - 24f, SearchRow, 17);
            side.Name.alignment = TextAnchor.MiddleCenter;
            side.Detail = HaulerUI.Label(panel, "", 0f, -46f, SideWidth - 24f, 56f, 14);
            side.Detail.alignment = TextAnchor.MiddleCenter;
            // Assign starts centred; RefreshSide moves it 24 left once a link exists so the cross
            // at x 78 fits beside it.
            side.Assign = HaulerUI.Button(panel, "Assign", 0f, -112f, 140f, assign, 34f);
            side.Clear = Cross(panel, 78f, -112f, clear);
            side.Arrow = Picture(transform, heading + " arrow", at * (width / 2f + 35f), 0f, 46f);
            side.Arrow.sprite = Arrow();
            side.Arrow.rectTransform.sizeDelta = new Vector2(46f, 28f);
            Top(side.Arrow, SideY);
            Outline outline = side.Arrow.gameObject.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            return side;
        }

        /// <summary>
        /// Row cap in window mode; the list dropdown is capped at 60 entries instead.
        /// </summary>
        internal const int MaxRows = 300;

        // Every destination belongs in one shared panel of three rows.
        private Rows BuildDestinations()
        {
            // Same position as the right-hand destination side, so kilns and other stations share
            // the layout.
            float x = width / 2f + SideGap + SideWidth / 2f;
            const int rows = 3;
            Transform panel = FarmUI.Instance.CreateWoodpanel(transform, new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), new Vector2(x, 0f), SideWidth, SideHeight, false).transform;
            panel.name = "Destinations panel";
            Top(panel, SideY);
            HaulerUI.Label(panel, "Destinations", 0f, 122f, SideWidth - 24f, 32f, 20)
                .alignment = TextAnchor.MiddleCenter;
            Rows made = new Rows {
                Icons = new Image[rows],
                Slots = new Image[rows],
                Names = new Text[rows],
                Details = new Text[rows],
                Crosses = new Button[rows]
            };
            for (int index = 0; index < rows; index++)
            {
                // Rows are 64 apart starting at 72, giving y = 72, 8 and -56.
                float y = 72 - index * 64;
                // A per-iteration copy; the lambda must capture it because the for-loop variable
                // is shared and would read 3 by the time a cross is clicked.
                int row = index;
                made.Slots[index] = Picture(panel, "Slot " + (index + 1), -92f, y, 44f);
                made.Slots[index].color = new Color(.06f, .07f, .08f, .8f);
                made.Icons[index] = Picture(panel, "Icon " + (index + 1), -92f, y, 40f);
                made.Names[index] = HaulerUI.Label(panel, "", 4f, y + 11f, 140f, 22f, 15);
                made.Names[index].alignment = TextAnchor.MiddleLeft;
                made.Details[index] = HaulerUI.Label(panel, "", 4f, y - 11f, 140f, 20f, 13);
                made.Details[index].alignment = TextAnchor.MiddleLeft;
                made.Crosses[index] = Cross(panel, 96f, y, () =>
                    Send(GeneralNetwork.Action.ClearDestination, index: row));
            }
            // Shown only when no destination exists, filling the space the rows would use.
            made.Hint = HaulerUI.Label(panel, "", 0f, 20f, SideWidth - 24f, 150f, 14);
            made.Hint.alignment = TextAnchor.MiddleCenter;
            // Passes the current destination count as the index, so a new link goes into the next
            // free row.
            made.Add = HaulerUI.Button(panel, "+ Add", 0f, -112f, 140f, () =>
                Select(GeneralNetwork.Action.LinkDestination, GeneralPort.Station,
                    Task.Destinations.Count()), 34f);
            made.Arrow = Picture(transform, "Destinations arrow", width / 2f + 35f, 0f, 46f);
            made.Arrow.sprite = Arrow();
            made.Arrow.rectTransform.sizeDelta = new Vector2(46f, 28f);
            Top(made.Arrow, SideY);
            Outline outline = made.Arrow.gameObject.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            return made;
        }

        private void RefreshDestinations(bool ready)
        {
            // Rows beyond the number of destinations are hidden, so with one destination only row
            // 1 shows and Add stays visible.
            List<GeneralLink> destinations = Task.Destinations.ToList();
            bool flowing = false;
            for (int index = 0; index < outputs.Names.Length; index++)
            {
                bool used = index < destinations.Count;
                foreach (Component part in new Component[] { outputs.Slots[index],
                    outputs.Icons[index], outputs.Names[index], outputs.Details[index],
                    outputs.Crosses[index] })
                    part.gameObject.SetActive(used);
                if (!used) continue;
                GeneralLink link = destinations[index];
                GameObject station = link.Resolve();
                // A row counts as flowing only when the target resolves and GeneralWork.Access
                // allows it; any flowing row colours the shared arrow.
                bool working = station && GeneralWork.Access(state, link);
                flowing |= working;
                outputs.Names[index].text = (index + 1) + ". " + (station ?
                    GeneralStations.Name(station) : "Missing");
                ItemDrop fuel = GeneralStations.FuelItem(station, out int fuelMax);
                // Example for a usable station with fuel: "12.4 m · Coal 7 / 25", the fuel rounded
                // up from the target's stored value. An unusable target reads "Can't be used
                // here", a missing one "Missing or too far away".
                outputs.Details[index].text = station ? (working ?
                    Vector3.Distance(Task.Station.Position, link.Position).ToString("0.0") + " m" +
                        (fuel ? " · " + HaulerUI.ItemName(fuel.m_itemData) + " " +
                            Mathf.CeilToInt(link.ResolveZdo()?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f) +
                            " / " + fuelMax : "")
                    : "Can't be used here") : "Missing or too far away";
                Sprite icon = station ? station.GetComponent<Piece>()?.m_icon : null;
                outputs.Icons[index].sprite = icon;
                outputs.Icons[index].enabled = icon;
                outputs.Crosses[index].interactable = ready;
            }
            outputs.Hint.gameObject.SetActive(destinations.Count == 0);
            outputs.Hint.text = AddHint;
            // Add is hidden once all three rows are used.
            outputs.Add.gameObject.SetActive(destinations.Count < outputs.Names.Length);
            outputs.Add.interactable = ready && !Task.Removing;
            outputs.Arrow.color = flowing ? Flow : NoFlow;
        }

        private Side BuildFuel()
        {
            // Same x as the source panel; FuelY places it underneath. Assign and Clear stay null
            // because fuel is never linked here.
            float x = -(width / 2f + SideGap + SideWidth / 2f);
            Transform panel = FarmUI.Instance.CreateWoodpanel(transform, new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), new Vector2(x, 0f), SideWidth, FuelHeight, false).transform;
            panel.name = "Fuel panel";
            Top(panel, FuelY);
            HaulerUI.Label(panel, "Fuel", 0f, 76f, SideWidth - 24f, 32f, 20)
                .alignment = TextAnchor.MiddleCenter;
            Picture(panel, "Slot", 0f, 26f, 64f).color = new Color(.06f, .07f, .08f, .8f);
            Side side = new Side { Icon = Picture(panel, "Icon", 0f, 26f, 56f) };
            side.Icon.sprite = fuelItem.m_itemData.GetIcon();
            side.Name = HaulerUI.Label(panel, "", 0f, -26f, SideWidth - 24f, 30f, 17);
            side.Name.alignment = TextAnchor.MiddleCenter;
            side.Detail = HaulerUI.Label(panel, "", 0f, -70f, SideWidth - 24f, 52f, 14);
            side.Detail.alignment = TextAnchor.MiddleCenter;
            side.Arrow = Picture(transform, "Fuel arrow", -(width / 2f + 35f), 0f, 46f);
            side.Arrow.sprite = Arrow();
            side.Arrow.rectTransform.sizeDelta = new Vector2(46f, 28f);
            Top(side.Arrow, FuelY);
            Outline outline = side.Arrow.gameObject.AddComponent<Outline>();
            outline.effectColor = Color.black;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            return side;
        }

        /// <summary>
        /// Chooses advice by fuel prefab name; any other fuel points to a Haulwright route.
        /// </summary>
        internal static string FuelHint(string fuel, string name) => fuel switch
        {
            "Coal" => "Set a kiln's Destination to this station, or add " + name + " by hand.",
            "Sap" => "Set a sap extractor's Destination to this station, or add " + name + " by hand.",
            _ => "Bring " + name + " here with a Haulwright route, or add it by hand."
        };

        // Lists who delivers this station's fuel and whether any of them is working.
        private List<string> Feeders(out bool working)
        {
            List<string> found = new List<string>();
            // Ids of producing stations already listed, so one station with several matching tasks
            // is named once.
            HashSet<Guid> seen = new HashSet<Guid>();
            GeneralLink here = Task.Station;
            working = false;
            foreach (GeneralRecord record in GeneralRecord.Loaded)
            {
                GeneralState state = record ? record.State() : null;
                if (state == null || !state.Alive) continue;
                foreach (GeneralTask task in state.Tasks)
                {
                    if (task.Station == null) continue;
                    // Only tasks that send to this exact station through a station port can feed
                    // it.
                    if (!task.Destinations.Any(destination => destination.Port == GeneralPort.Station &&
                        destination.Id == here.Id)) continue;
                    GameObject recorded = task.Station.Resolve();
                    ItemDrop recordedOutput = recorded ? GeneralRecipes.Get(recorded, task.Recipe)?.Output : null;
                    // The producing task counts only when its recipe output has the same prefab
                    // name as this station's fuel.
                    if (!recordedOutput || recordedOutput.name != fuelItem.name || !seen.Add(task.Station.Id))
                        continue;
                    found.Add(GeneralStations.Name(recorded) +
                        (state.Enabled ? "" : " (work off)"));
                    working |= state.Enabled;
                }
            }
            // Hauler routes target chests, so they are checked only when this station's record
            // carries a storage identity.
            if (FarmStorage.Identity(here.ResolveZdo(), "fenvelor.storage.identity.v1",
                out Guid chest))
                foreach (HaulerRecord loaded in HaulerRecord.Loaded)
                {
                    HaulerState state = loaded && loaded.View && loaded.View.IsValid()
                        ? HaulerRecord.Read(loaded.View.GetZDO()) : null;
                    if (state == null || !state.Routes.Any(route => route.To != null &&
                        route.To.Chest == chest)) continue;
                    // All hauler routes collapse into a single entry.
                    if (!found.Contains("a Haulwright route")) found.Add("a Haulwright route");
                    // A hauler counts as working in any phase except Idle and Dead.
                    working |= state.Phase != HaulerState.Step.Idle &&
                        state.Phase != HaulerState.Step.Dead;
                }
            return found;
        }

        private void RefreshFuel(ZDO station)
        {
            // Stations without fuel have no fuel panel.
            if (fuel == null) return;
            fuel.Name.text = HaulerUI.ItemName(fuelItem.m_itemData) + ": " +
                Mathf.CeilToInt(station?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f) + " / " + fuelMax;
            // The amount updates every refresh; the costlier feeder scan runs at most every two
            // seconds.
            if (Time.unscaledTime < nextFeeders) return;
            nextFeeders = Time.unscaledTime + 2f;
            List<string> sources = Feeders(out bool working);
            // Example: feeders A, B and C give "Fed by A, B and C"; a single feeder gives "Fed by
            // A"; none shows the hint.
            fuel.Detail.text = sources.Count == 0
                ? FuelHint(fuelItem.name, HaulerUI.ItemName(fuelItem.m_itemData))
                : "Fed by " + (sources.Count == 1 ? sources[0] :
                    string.Join(", ", sources.Take(sources.Count - 1)) + " and " + sources.Last());
            fuel.Arrow.color = working ? Flow : NoFlow;
        }

        /// <summary>
        /// Raycasts are off so these images never block clicks on the buttons around them.
        /// </summary>
        private static Image Picture(Transform parent, string name, float x, float y, float size)
        {
            GameObject made = new GameObject(name, typeof(RectTransform), typeof(Image));
            made.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)made.transform;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(size, size);
            Image image = made.GetComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            return image;
        }

        /// <summary>
        /// Draws a white 64×40 arrow once and caches it; colouring comes from each Image's color.
        /// Each pixel takes 4×4 samples and its alpha is the share inside the shape, so 8 of 16
        /// gives alpha 0.5.
        /// </summary>
        internal static Sprite Arrow()
        {
            if (arrowSprite) return arrowSprite;
            Texture2D texture = new Texture2D(64, 40, TextureFormat.RGBA32, false) {
                name = "Fenvelor station arrow", wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            const int samples = 4;
            Color32[] pixels = new Color32[64 * 40];
            Color32 transparent = new Color32(255, 255, 255, 0);
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 64; x++)
                {
                    int inside = 0;
                    for (int sy = 0; sy < samples; sy++)
                        for (int sx = 0; sx < samples; sx++)
                            if (InArrow((x + (sx + .5f) / samples) / 64f * 2f - 1f,
                                (y + (sy + .5f) / samples) / 40f * 2f - 1f)) inside++;
                    if (inside == samples * samples)
                        pixels[y * 64 + x] = new Color32(255, 255, 255, 255);
                    else if (inside > 0)
                        pixels[y * 64 + x] = new Color(1, 1, 1, inside / (float)(samples * samples));
                    else pixels[y * 64 + x] = transparent;
                }
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read back
            // later.
            texture.Apply(false, true);
            arrowSprite = Sprite.Create(texture, new Rect(0, 0, 64, 40),
                new Vector2(.5f, .5f), 100f);
            arrowSprite.hideFlags = HideFlags.HideAndDontSave;
            return arrowSprite;
        }

        // Straight shaft plus spear head; u/v are -1..1.
        internal static bool InArrow(float u, float v)
        {
            // The shaft runs from u -0.95 to 0.15 with half-height 0.3. The head's half-height
            // shrinks linearly from 0.95 at u 0.15 to 0 at u 0.95; at u 0.55 it is 0.95 × 0.4 /
            // 0.8 = 0.475.
            float abs = Mathf.Abs(v);
            if (u >= -.95f && u < .15f) return abs < .30f;
            return u >= .15f && u < .95f && abs < .95f * (.95f - u) / .8f;
        }

        // Fit the search row and its controls around the native task window's list.
        private float BuildWindowTask(Transform page)
        {
            // Positions the native window under the search row, centred horizontally on its placed
            // rect, and returns the height it needs.
            Rect placed = window.Fit();
            Rect bounds = window.ListBounds;
            window.Root.anchoredPosition = new Vector2(-placed.center.x,
                -(Header - 146f) - placed.yMax);
            float half = placed.width / 2f;
            float leftEdge = bounds.xMin - placed.center.x;
            float rightEdge = bounds.xMax - placed.center.x;
            // The search box is centred over the window's list, at least 120 wide.
            search = HaulerUI.Input(page, searchText, (leftEdge + rightEdge) / 2f, -20f,
                Mathf.Max(120f, bounds.width), false);
            if (search.placeholder is Text holder) holder.text = "Find a task";
            clearTask = HaulerUI.Button(page, "Clear task", half - 65f, -20f, 130f,
                () => Send(GeneralNetwork.Action.ClearTask), 32f);
            // The ingredient dropdown fills the gap between the list's right edge plus 10 and 140
            // left of the panel edge, with a 120 minimum. It stays hidden until UpdateAlternative
            // finds more materials than the window has slots.
            float choiceLeft = rightEdge + 10f;
            float clearLeft = half - 140f;
            alternatives = Dropdown(page, (choiceLeft + clearLeft) / 2f, -20f,
                Mathf.Max(120f, clearLeft - choiceLeft));
            alternatives.gameObject.SetActive(false);
            alternatives.onValueChanged.AddListener(_ => ShowDetail());
            // A hidden placeholder label; in window mode notes appear inside the detail pane, and
            // SetTask uses a chat message instead.
            note = HaulerUI.Label(page, "", 0f, 0f, 10f, 10f, 15);
            note.gameObject.SetActive(false);
            // The window supplies its own Set button, so setTask is wired to it rather than built
            // here.
            setTask = window.SetButton;
            setTask.onClick.AddListener(SetTask);
            // Widens the panel to the window plus 60 margin, never below 700.
            width = Mathf.Max(700f, placed.width + 60f);
            return SearchRow + placed.height + 14f;
        }

        private float BuildListTask(Transform page)
        {
            // Fixed 620-wide layout: search, recipe dropdown, ingredient dropdown with Set task,
            // note, then Clear task; 168 is the height below the search row.
            search = HaulerUI.Input(page, searchText, 0f, -20f, 620f, false);
            if (search.placeholder is Text holder) holder.text = "Find a task";
            choices = Dropdown(page, 0f, -60f, 620f);
            alternatives = Dropdown(page, -95f, -100f, 430f);
            setTask = HaulerUI.Button(page, "Set task", 225f, -100f, 165f, SetTask, 34f);
            note = HaulerUI.Label(page, "", 0f, -142f, 620f, 40f, 15);
            clearTask = HaulerUI.Button(page, "Clear task", -215f, -186f, 185f,
                () => Send(GeneralNetwork.Action.ClearTask), 34f);
            // In list mode changing the recipe refreshes ingredient choices; the window reports
            // its picks through Picked.
            choices.onValueChanged.AddListener(_ => UpdateAlternative());
            return SearchRow + 168f;
        }

        private void ShowPage(int page)
        {
            HaulerUI.ShowPage(pages, tabs, page);
            float height = taskHeight;
            ((RectTransform)transform).sizeDelta = new Vector2(width, height);
            // Top offsets are measured from the top edge: with height 600 an offset of -34 lands
            // at y 266. Bottom offsets work the same way from -300.
            foreach ((RectTransform part, float y) in fromTop)
                part.anchoredPosition = new Vector2(part.anchoredPosition.x, height / 2f + y);
            foreach ((RectTransform part, float y) in fromBottom)
                part.anchoredPosition = new Vector2(part.anchoredPosition.x, -height / 2f + y);
        }

        // Hand over to the tray panel of the same station.
        private void OpenTray()
        {
            // Copies what the tray needs, then destroys this panel so its Close command and input
            // refresh run before the tray panel opens.
            GeneralSpirit worker = this.worker;
            ZDO record = this.record;
            int slot = this.slot;
            Guid context = stationContext;
            DestroyImmediate(gameObject);
            GeneralTrayPanel.Open(worker, record, slot, context);
        }

        /// <summary>
        /// An unresolvable station gives an infinitely distant point, so Update's distance check
        /// closes the panel.
        /// </summary>
        private Vector3 PanelPosition() =>
            Task.Station?.ResolveZdo()?.GetPosition() ?? new Vector3(float.PositiveInfinity, 0f, 0f);

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Closes when the player or worker is dead or gone, the record or state is missing,
            // the player is more than 8 m from the station (64 is 8 squared), or Escape is
            // pressed.
            if (!player || player.IsDead() || !worker || !worker.View || !worker.View.IsValid() ||
                state == null || worker.GetComponent<Character>().IsDead() ||
                (player.transform.position - PanelPosition()).sqrMagnitude > 64f ||
                Input.GetKeyDown(KeyCode.Escape))
            {
                Destroy(gameObject);
                return;
            }
            if (Time.unscaledTime >= next) { next = Time.unscaledTime + .5f; Refresh(); }
            if (Time.unscaledTime >= nextLease)
            {
                nextLease = Time.unscaledTime + 2f;
                // Repeating Open every two seconds keeps this session's inventory lease active
                // while the panel stays open.
                Send(GeneralNetwork.Action.Open);
            }
        }

        private void Refresh()
        {
            // The state is re-read every refresh so replicated changes from other clients show up.
            if (record == null || !record.IsValid()) record = GeneralRecord.For(worker);
            state = GeneralRecord.Read(record);
            if (state == null) return;
            // If the slot now holds another station the panel closes instead of showing or editing
            // the wrong one.
            if (Task.Station?.Id != stationContext) { Destroy(gameObject); return; }
            GeneralTask task = Task;
            GameObject station = task.Station.Resolve();
            ZDO stationRecord = task.Station.ResolveZdo();
            PostWorkButton.Style(work, workLabel, workColor, state.Enabled);
            // The Work button waits for network, no pending request, and half a second since the
            // last Switch, so quick double clicks cannot send two toggles.
            work.interactable = GeneralNetwork.Instance && !state.Pending &&
                Time.unscaledTime - sentAt >= .5f;
            spirits.text = GeneralPanel.SpiritLines(record, state);
            FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
            // Access is held only when the record's lease carries this panel's session and is
            // still active at the network's current time.
            bool holds = lease != null && lease.Session == session &&
                lease.Active(GeneralNetwork.Now);
            // Pending requests show their plain status, held access shows the normal status line,
            // and otherwise the player is asked to stay close.
            status.text = holds ? state.Pending ? PlainStatus.Say(state.Status)
                : GeneralPanel.StatusLine(state)
                : "Waiting for inventory access; stay close.";
            // Edits need a resolved station, no pending request and a network instance.
            bool ready = station && !state.Pending && GeneralNetwork.Instance;
            GeneralRecipes.Get(station, task.Recipe);
            // A replicated task change resets the selector; reapply it after configuration.
            if (taskRevision != state.SettingsRevision)
            {
                taskRevision = state.SettingsRevision;
                gateVersion = GateVersion();
                keepSelection = true;
                Search();
            }
            else if (gateVersion != GateVersion()) { gateVersion = GateVersion(); keepSelection = true; Search(); }
            else if (window != null && Time.unscaledTime >= nextDetail) ShowDetail();
            setTask.interactable = ready && !task.Removing;
            RefreshSet();
            // Clearing needs a set or changing task; clearing an empty one does nothing useful.
            clearTask.interactable = ready && !task.Removing && (task.Recipe.Length > 0 || task.Changing);
            RefreshSide(source, task.Source, ready, SourceHint);
            if (output != null) RefreshSide(output, task.Destination, ready, OutputHint);
            else RefreshDestinations(ready);
            RefreshFuel(stationRecord);
            unassignStation.GetComponentInChildren<Text>(true).text =
                task.Removing ? "Removal pending" : "Unassign station";
            unassignStation.interactable = ready && !task.Removing;
            trayButton.interactable = station &&
                station.GetComponent<CraftingStation>();
        }

        private void RefreshSide(Side side, GeneralLink link, bool ready, string hint)
        {
            GameObject target = link?.Resolve();
            // A side counts as working only when its target resolves and GeneralWork.Access
            // accepts the link.
            bool working = target && GeneralWork.Access(state, link);
            side.Name.text = link == null ? "Not set" : target ? GeneralStations.Name(target) : "Missing";
            side.Name.color = link == null ? GeneralPanel.Dim : Color.white;
            // Detail priority: hint when unset, then missing, then inaccessible, then the
            // distance, e.g. "6.2 m from this station".
            side.Detail.text = link == null ? hint
                : !target ? "Missing or too far away"
                : !working ? "Inaccessible or outside the home area"
                : Vector3.Distance(Task.Station.Position, link.Position).ToString("0.0") + " m from this station";
            Sprite icon = target ? target.GetComponent<Piece>()?.m_icon : null;
            side.Icon.sprite = icon;
            side.Icon.enabled = icon;
            side.Assign.GetComponentInChildren<Text>().text = link == null ? "Assign" : "Replace";
            RectTransform rect = (RectTransform)side.Assign.transform;
            rect.anchoredPosition = new Vector2(link == null ? 0f : -24f, rect.anchoredPosition.y);
            side.Assign.interactable = ready && !Task.Removing;
            side.Clear.gameObject.SetActive(link != null);
            // Clear stays usable while a removal is pending, unlike Assign.
            side.Clear.interactable = ready;
            side.Arrow.color = working ? Flow : NoFlow;
        }

        /// <summary>
        /// Rebuilds the recipe list from the station's recipes filtered by search text, ranks them
        /// by gate state, restores the selection, then updates ingredients, note, detail and the
        /// Set button through UpdateAlternative.
        /// </summary>
        private void Search()
        {
            // Preserve the exact text that produced this selection.
            searchText = search.text;
            GameObject station = Task.Station?.Resolve();
            // With no station there is no gate and, if GeneralRecipes.For yields nothing, the list
            // is empty.
            Progression.Gate gate = station ? GeneralGate.Station(station) : default;
            var options = new List<(GeneralRecipe Recipe, Progression.GateState State)>();
            foreach (GeneralRecipe recipe in GeneralRecipes.For(station))
                if (string.IsNullOrWhiteSpace(searchText) ||
                    recipe.Label.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                    options.Add((recipe, FarmUI.Preview ? Progression.GateState.Open
                        : GeneralGate.Check(gate, recipe, out _)));
            // OrderBy is stable, so open recipes come first, then waiting, then locked, each group
            // keeping the station's order.
            var shown = options.OrderBy(entry => Rank(entry.State)).Take(window != null ? MaxRows : 60).ToList();
            // Read from the old recipes list before it is replaced, so the kept selection is by
            // recipe id, not by position.
            string selected = keepSelection && Pick < recipes.Count ? recipes[Pick].Id : null;
            keepSelection = false;
            recipes = shown.Select(entry => entry.Recipe).ToList();
            gates = shown.Select(entry => entry.State).ToList();
            GeneralTask task = Task;
            string running = task.Changing ? task.NextRecipe : task.Recipe;
            // Falls back to the running or queued recipe; -1 when neither is in the filtered list.
            int found = recipes.FindIndex(r => r.Id == (selected ?? running));
            if (window != null)
            {
                // Window mode selects the first row when nothing matches; SetRows gets -1 only
                // when the list is empty.
                pick = Math.Max(0, found);
                window.SetRows(shown.Select(entry => new GeneralTaskWindow.Row {
                    Icon = Picture(entry.Recipe),
                    Text = Label(entry.Recipe, entry.State),
                    Open = entry.State == Progression.GateState.Open,
                    Current = entry.Recipe.Id == running && running.Length > 0
                }).ToList(), recipes.Count > 0 ? pick : -1, Picked);
            }
            else
            {
                choices.ClearOptions();
                choices.AddOptions(recipes.Count == 0
                    ? new List<string> { "No matching tasks" }
                    : shown.Select(entry => Label(entry.Recipe, entry.State) +
                        (entry.Recipe.Id == running && running.Length > 0 ? "  (current task)" : "")).ToList());
                // In list mode an unmatched selection leaves the dropdown's value unchanged.
                if (found >= 0) choices.value = found;
            }
            UpdateAlternative();
        }

        private void Picked(int index)
        {
            // Called by the window when a row is clicked; updates the pick, highlights it and
            // reloads the ingredient choices.
            pick = index;
            window.Select(index);
            UpdateAlternative();
        }

        private static Sprite Picture(GeneralRecipe recipe)
        {
            // Destroy-all recipes have no icon; otherwise the output is shown, or the input when
            // there is no output.
            ItemDrop item = recipe.DestroyAll ? null : recipe.Output ? recipe.Output : recipe.Input;
            return item ? item.m_itemData.GetIcon() : null;
        }

        /// <summary>
        /// Sort key: Open 0, Waiting 1, anything else 2.
        /// </summary>
        private static int Rank(GateState state) =>
            state == GateState.Open ? 0 : state == GateState.Waiting ? 1 : 2;

        /// <summary>
        /// Example: a waiting recipe "Smelt iron" with amount 2 reads "[waiting] Smelt iron x2".
        /// </summary>
        private static string Label(GeneralRecipe recipe, GateState state) =>
            (state == GateState.Open ? "" : state == GateState.Waiting ? "[waiting] " : "[locked] ") +
            recipe.Label + (recipe.Amount > 1 ? " x" + recipe.Amount : "");

        /// <summary>
        /// Gate check against the live station; the reason is filled only when the recipe is not
        /// open. Preview mode treats every recipe as open.
        /// </summary>
        private GateState GateOf(GeneralRecipe recipe, out string reason)
        {
            reason = null;
            if (FarmUI.Preview) return GateState.Open;
            GateState result = GeneralGate.Check(Task.Station?.Resolve(), recipe, out Progression.Gate gate);
            if (result != GateState.Open) reason = WorkGates.Reason(gate, result);
            return result;
        }

        /// <summary>
        /// One number that changes whenever the progression revision or the unlock mask changes, so
        /// Refresh can compare a single value; -1 until unlocks are ready.
        /// </summary>
        private static long GateVersion() => !Unlocks.Ready ? -1L
            : ProgressionNetwork.Current.Revision * 512L + Unlocks.Mask();

        private void UpdateAlternative()
        {
            GeneralTask task = Task;
            int choice = Pick;
            // Ingredient alternatives for the picked recipe, empty when nothing is picked.
            materials = choice < recipes.Count ? GeneralRecipes.Alternatives(recipes[choice]).ToList() : new List<string>();
            // While a change is queued, or when the current and queued ingredients agree, the
            // queued ingredient is located; otherwise the current one.
            bool preserve = task.Changing ? true : task.Ingredient == task.NextIngredient;
            int index = materials.IndexOf(preserve ? task.NextIngredient : task.Ingredient);
            string recipe = choice < recipes.Count ? recipes[choice].Id : null;
            // The slot choice resets only when the picked recipe changes, so a slot clicked in the
            // window survives the periodic refreshes.
            if (recipe != materialFor) { materialFor = recipe; material = Math.Max(0, index); }
            // List mode always shows the dropdown; window mode shows it only when there are more
            // materials than ingredient slots.
            bool showAlternatives = window == null || materials.Count > window.SlotCount;
            alternatives.gameObject.SetActive(showAlternatives);
            if (showAlternatives)
            {
                alternatives.ClearOptions();
                alternatives.AddOptions(materials.Count == 0
                    ? new List<string> { "Uses the normal recipe ingredients" }
                    : materials.Select(LocalItem).ToList());
                alternatives.interactable = materials.Count > 0;
                // An ingredient not in the list leaves the dropdown at whatever value it had.
                if (index >= 0) alternatives.value = index;
            }
            note.text = NoteFor(choice);
            ShowDetail();
            RefreshSet();
        }

        // Only the stored recipe and ingredient are already running. Quantity, source, destination, and fuel are ignored.
        private bool Running(int at)
        {
            GeneralTask task = Task;
            string running = task.Changing ? task.NextRecipe : task.Recipe;
            // Example: when the running recipe matches the displayed one and it has alternatives,
            // it counts as running only if the chosen ingredient equals the stored one.
            if (at >= recipes.Count || running.Length == 0 || recipes[at].Id != running) return false;
            return materials.Count == 0 ||
                Material == (task.Changing ? task.NextIngredient : task.Ingredient);
        }

        internal static string SetLabel(bool running, bool changing) =>
            running ? changing ? "Change queued" : "Task set" : "Set task";

        // Show whether the displayed choice is the station's actual task.
        private void RefreshSet()
        {
            if (!setTask || state == null) return;
            bool match = Running(Pick);
            // The button label may be TextMeshPro or legacy Text; whichever is found is updated.
            TMP_Text text = setTask.GetComponentInChildren<TMP_Text>(true);
            Text legacy = text ? null : setTask.GetComponentInChildren<Text>(true);
            if (!setColored)
            {
                setColor = text ? text.color : legacy ? legacy.color : Color.white;
                setColored = true;
            }
            string label = SetLabel(match, Task.Changing);
            // Gold marks that the displayed choice is already the station's task or queued change.
            Color color = match ? Gold : setColor;
            if (text) { text.text = label; text.color = color; }
            else if (legacy) { legacy.text = label; legacy.color = color; }
        }

        private string NoteFor(int at)
        {
            string reason = null;
            // The gate reason comes first, then the destroy-all warning, then the ingredient
            // prompt; otherwise an empty note.
            if (at < recipes.Count && gates[at] != GateState.Open)
                GateOf(recipes[at], out reason);
            return reason ?? (at < recipes.Count && recipes[at].DestroyAll
                ? "Destroys every supplied item, including equipment."
                : materials.Count > 0
                    ? "This recipe takes one of several ingredients: choose which one."
                    : "");
        }

        private void ShowDetail()
        {
            if (window == null) return;
            // Any redraw postpones the next periodic redraw by two seconds.
            nextDetail = Time.unscaledTime + 2f;
            GameObject station = Task.Station?.Resolve();
            window.SetStation(station, station ? GeneralStations.Name(station) : "Station");
            int selected = Pick;
            // An empty or filtered-out list shows a prompt and no ingredient slots.
            if (selected >= recipes.Count)
            {
                window.SetDetail(null, "No matching tasks", "Clear the search to see every task.");
                window.SetSlots(new List<GeneralTaskWindow.Slot>(), _ => { });
                return;
            }
            GeneralRecipe recipe = recipes[selected];
            ItemDrop item = recipe.DestroyAll ? null : recipe.Output ? recipe.Output : recipe.Input;
            // The description of the shown item, localised; empty for destroy-all recipes.
            string text = item ? Localization.instance.Localize(item.m_itemData.m_shared.m_description) : "";
            string warning = NoteFor(selected);
            window.SetDetail(Picture(recipe), recipe.Label + (recipe.Amount > 1 ? " x" + recipe.Amount : ""),
                text + (warning.Length > 0 ? "\n\n" + warning : ""));
            // Clicking a slot picks that ingredient and redraws, which Material then reads because
            // the dropdown is hidden in this case.
            window.SetSlots(Slots(recipe, Available()), i => { material = i; ShowDetail(); });
        }

        private List<GeneralTaskWindow.Slot> Slots(GeneralRecipe recipe, List<ItemDrop.ItemData> available)
        {
            // Counts matching items across the chest and tray by prefab name, summing stack sizes.
            int Have(string prefab) => available
                .Where(item => item.m_dropPrefab && item.m_dropPrefab.name == prefab)
                .Sum(item => item.m_stack);
            var slots = new List<GeneralTaskWindow.Slot>();
            // When every alternative fits in a slot and the recipe has a native recipe, each
            // alternative becomes a clickable choice with its native amount at quality 1, or 1
            // when no requirement matches.
            if (materials.Count > 0 && materials.Count <= window.SlotCount && recipe.Native)
            {
                for (int i = 0; i < materials.Count; i++)
                {
                    string prefab = materials[i];
                    Piece.Requirement requirement = recipe.Native.m_resources.FirstOrDefault(r =>
                        r.m_resItem && r.m_resItem.name == prefab);
                    slots.Add(new GeneralTaskWindow.Slot {
                        Item = ItemPrefab(prefab),
                        Amount = requirement != null ? requirement.GetAmount(1) : 1,
                        Have = Have(prefab),
                        Choice = true,
                        Chosen = i == material
                    });
                }
                return slots;
            }
            // Otherwise the slots list the recipe's requirements for the chosen ingredient; a null
            // result shows no slots.
            foreach (GeneralRequirement requirement in GeneralRecipes.Requirements(recipe, Material, available)
                ?? new List<GeneralRequirement>())
                slots.Add(new GeneralTaskWindow.Slot {
                    Item = ItemPrefab(requirement.Prefab),
                    Amount = requirement.Amount,
                    Have = Have(requirement.Prefab)
                });
            return slots;
        }

        private List<ItemDrop.ItemData> Available()
        {
            // Items the worker could use: the source chest's inventory plus the contents packed in
            // this station's tray.
            var items = new List<ItemDrop.ItemData>();
            GameObject chest = Task.Source?.Resolve();
            Container source = chest ? chest.GetComponent<Container>() : null;
            if (source)
            {
                // Loads the container so its inventory reflects the stored data before it is read.
                source.Load();
                items.AddRange(source.GetInventory().GetAllItems());
            }
            ZDO station = Task.Station?.ResolveZdo();
            if (station != null) items.AddRange(FarmCargo.Unpack(GeneralRecord.Tray(station)));
            return items;
        }

        // Save the chosen task for this station unless it is locked.
        private void SetTask()
        {
            int at = Pick;
            if (at >= recipes.Count)
            {
                GeneralNetwork.Say("Choose a task from the list first.");
                return;
            }
            // Choosing the task already running or queued sends nothing.
            if (Running(at)) return;
            GateState gate = GateOf(recipes[at], out string reason);
            // Only tier-locked and not-obtained recipes are refused; waiting recipes are still
            // sent.
            if (gate == GateState.TierLocked || gate == GateState.NotObtained)
            {
                // Window mode has no visible note, so the reason goes to chat instead.
                if (window != null) GeneralNetwork.Say(reason); else note.text = reason;
                return;
            }
            // The chosen ingredient travels with the recipe; Material is "" when the recipe has no
            // alternatives.
            Send(GeneralNetwork.Action.Configure, recipe: recipes[at].Id, ingredient: Material);
        }

        private static string LocalItem(string prefab)
        {
            ItemDrop item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            // Falls back to the raw prefab name when the item is unknown.
            return item ? HaulerUI.ItemName(item.m_itemData) : prefab;
        }

        private static Dropdown Dropdown(Transform parent, float x, float y, float width)
        {
            // Preview mode builds a plain Unity dropdown with the preview styling instead of the
            // Jotunn one.
            if (FarmUI.Preview)
            {
                GameObject made = DefaultControls.CreateDropdown(
                    new DefaultControls.Resources { standard = FarmUI.PreviewField });
                made.transform.SetParent(parent, false);
                RectTransform rect = (RectTransform)made.transform;
                rect.anchoredPosition = new Vector2(x, y);
                rect.sizeDelta = new Vector2(width, 34f);
                foreach (Text text in made.GetComponentsInChildren<Text>(true))
                {
                    text.font = FarmUI.PreviewFont;
                    text.fontSize = 17;
                    text.color = new Color(.9f, .85f, .72f);
                }
                Dropdown preview = made.GetComponent<Dropdown>();
                preview.ClearOptions();
                return preview;
            }
            Dropdown dropdown = GUIManager.Instance.CreateDropDown(parent, new Vector2(.5f, .5f),
                new Vector2(.5f, .5f), new Vector2(x, y), 17, width, 34f).GetComponent<Dropdown>();
            dropdown.ClearOptions();
            return dropdown;
        }

        /// <summary>
        /// Captures the worker, state and slot, closes the panel, and starts a wand selection that
        /// performs the given link action; index picks the destination row.
        /// </summary>
        private void Select(GeneralNetwork.Action action, GeneralPort port, int index = 0)
        {
            GeneralSpirit worker = this.worker;
            GeneralState state = this.state;
            int slot = this.slot;
            DestroyImmediate(gameObject);
            GeneralSelection.Begin(worker, state, slot, action, port, index);
        }

        private void Send(GeneralNetwork.Action action, bool enabled = false, int index = 0,
            ItemDrop.ItemData item = null, string recipe = "", string ingredient = "")
        {
            // Without state, record or network the command is dropped silently.
            if (state == null || record == null || !GeneralNetwork.Instance) return;
            // Only Switch starts the Work button's half-second cooldown.
            if (action == GeneralNetwork.Action.Switch) sentAt = Time.unscaledTime;
            GeneralNetwork.Command command = new GeneralNetwork.Command {
                Action = action,
                Subject = record.m_uid,
                Worker = state.Worker,
                Session = session,
                SettingsRevision = state.SettingsRevision,
                Slot = slot,
                Station = stationContext,
                AtStation = true,
                ItemIndex = index,
                Enabled = enabled,
                Recipe = recipe,
                Ingredient = ingredient
            };
            // An item is identified by its signature and grid position.
            if (item != null)
            {
                command.Data = FarmWorkerInventory.Signature(item);
                command.X = item.m_gridPos.x;
                command.Y = item.m_gridPos.y;
            }
            GeneralNetwork.Instance.Request(command);
        }

        private void OnDestroy()
        {
            // Tells the network the panel closed whenever a record was set, including when
            // building failed.
            if (record != null) Send(GeneralNetwork.Action.Close);
            if (active == this) active = null;
            // Gives input back once this panel is gone.
            HaulerInput.Refresh();
        }
    }
}
