/*
 * Shows, for one serpent whose recorded route ends at this depot, its pick-up and drop-off chests
 * and its leave setting, and sends edits to them over the serpent network. Open checks that the
 * depot has an identity, closes every other panel and selection, builds the widgets, subscribes to
 * network replies and captures input; OnDestroy undoes the subscription and the input. Update
 * closes the window when the player is gone, dead, too far away or presses Escape, and otherwise
 * calls Refresh every 0.35 s. Refresh rescans the serpents every 2 s, rereads the selected
 * serpent's record, and rebuilds the chest rows only when the settings revision or the serpent
 * changes. Edits go out one at a time through Send; Completed or a 12 s timeout ends the wait.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Serpents
{
    /// <summary>
    /// One serpent depot's own window: the chests each serpent uses here, whether the serpent waits when a pick-up
    /// chest is full, and which of the serpents using the depot is shown.
    /// </summary>
    internal sealed class SerpentDepotPanel : MonoBehaviour
    {
        internal const float Height = 560f;
        /// <summary>
        /// Row heights from the title down to the buttons; in Unity UI a larger y sits higher.
        /// </summary>
        private const float TitleY = 240f;
        private const float SerpentY = 200f;
        private const float LabelsY = 160f;
        private const float BoxY = 40f;
        private const float BoxHeight = 214f;
        private const float RowPitch = 40f;
        private const float LeaveY = -108f;
        private const float StatusY = -152f;
        private const float ButtonY = -235f;
        /// <summary>
        /// Left edge of the "Serpent" label; LeftLabel turns it into a centre.
        /// </summary>
        private const float Left = -307f;
        private const float InfoSize = 14f;
        /// <summary>
        /// x of the pick-up column (index 0) and the drop-off column (index 1) in Rebuild.
        /// </summary>
        private static readonly float[] Columns = { -300f, 10f };
        /// <summary>
        /// The one open panel: Open closes any earlier one first, and OnDestroy clears this field.
        /// </summary>
        private static SerpentDepotPanel active;
        private readonly List<User> users = new List<User>();
        private SerpentDepot depot;
        private Guid identity;
        /// <summary>
        /// Index into users; it can point past the end after the list shrinks, so Selected checks
        /// it, and FindUsers resets it.
        /// </summary>
        private int selected;
        private SerpentState state;
        private Text heading;
        private Text serpentValue;
        private Text status;
        private Text empty;
        private Button next2;
        private Button leave;
        private GameObject table;
        private GameObject body;
        /// <summary>
        /// The serpent and settings revision the chest rows were built for; layout is set to -1 to
        /// ask the next Refresh for a rebuild.
        /// </summary>
        private ZDOID layoutSerpent;
        private long layout = -1L;
        private const string SerpentTip = "Each serpent has its own chests here. Pick-up chests: sent to the other depot. " +
            "Drop-off chests: what the serpent brings goes in.";
        private const string LeaveTip = "When a pick-up chest is full: waits until one is. Right away: takes what is there and goes. " +
            "With no pick-up chests here it always goes right away.";
        /// <summary>
        /// Unscaled time of the next Refresh; setting it to 0 makes the next Update refresh at
        /// once.
        /// </summary>
        private float next;
        /// <summary>
        /// FindUsers runs at most once every 2 s.
        /// </summary>
        private float nextUsers;
        /// <summary>
        /// When the pending request went out, for the 12 s timeout in Refresh.
        /// </summary>
        private float sentAt;
        private string feedback = "";
        /// <summary>
        /// Request id of the one command awaiting a reply, or Guid.Empty; while it is set, Send
        /// refuses and the buttons are disabled.
        /// </summary>
        private Guid pending;

        internal static bool Visible { get { return active && active.isActiveAndEnabled; } }

        internal static void Close()
        {
            // DestroyImmediate runs OnDestroy at once, so active is already null before Open adds
            // the next panel.
            if (active) DestroyImmediate(active.gameObject);
        }

        internal static void Open(SerpentDepot target)
        {
            ZNetView view = target ? target.View : null;
            // No window without a valid view, on a headless instance, or without a GUI front
            // layer.
            if (!view || !view.IsValid() || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            Guid id;
            // FindUsers matches this id against the chest id of each route end.
            if (!SerpentDepot.Identity(view.GetZDO(), out id))
            {
                FarmCommandWand.Say("This depot is still settling. Try again in a moment.");
                return;
            }
            Close();
            SerpentPanel.Close();
            SerpentSelection.Cancel();
            FarmCommandWand.Clear();
            HaulerSelection.Cancel();
            GeneralSelection.Cancel();
            GameObject root = HaulerUI.Root("Fenvelor serpent depot", 700f, Height);
            active = root.AddComponent<SerpentDepotPanel>();
            active.depot = target;
            active.identity = id;
            // OnDestroy removes this handler on every path, including the catch below.
            if (SerpentNetwork.Instance) SerpentNetwork.Instance.Completed += active.Completed;
            try
            {
                active.Build();
                active.Refresh();
            }
            catch
            {
                // Destroying the half-built window also unsubscribes and clears active; input is
                // never captured and the exception goes on.
                DestroyImmediate(root);
                throw;
            }
            HaulerInput.Capture();
        }

        private void OnDestroy()
        {
            if (SerpentNetwork.Instance) SerpentNetwork.Instance.Completed -= Completed;
            if (active == this) active = null;
            HaulerInput.Refresh();
        }

        /// <summary>
        /// Replies to other requests are ignored; ours shows its message, ends the wait, and forces
        /// a rebuild and an immediate refresh.
        /// </summary>
        private void Completed(Guid request, string message)
        {
            if (request != pending) return;
            feedback = message;
            pending = Guid.Empty;
            layout = -1L;
            next = 0f;
        }

        /// <summary>
        /// HaulerUI.Label places by centre, while this helper takes a left edge: left -307 with
        /// width 100 gives centre -257.
        /// </summary>
        private static Text LeftLabel(Transform parent, string text, float left, float y, float width, float height = 30f,
            int size = 16)
        {
            return HaulerUI.Label(parent, text, left + width * 0.5f, y, width, height, size);
        }

        private void Build()
        {
            heading = HaulerUI.Label(transform, "", 0f, TitleY, 620f, 40f, 28);
            heading.alignment = TextAnchor.MiddleCenter;

            table = new GameObject("Serpent stop", typeof(RectTransform));
            table.transform.SetParent(transform, false);
            Text serpentLabel = LeftLabel(table.transform, "Serpent", Left, SerpentY, 100f, 30f, 15);
            // Puts the info icon just after the label text, treating the label as at least 52
            // wide: a 40-wide label gives -307 + 52 + 2 + 7 = -246, and the value then starts at
            // -238.
            float serpentInfo = Left + Mathf.Max(serpentLabel.preferredWidth, 52f) +
                2f + InfoSize * 0.5f;
            InfoTip.Add(table.transform, new Vector2(serpentInfo, SerpentY + 5f), SerpentTip, 420f, 96f, true, InfoSize);
            serpentValue = LeftLabel(table.transform, "", serpentInfo + InfoSize * 0.5f + 1f,
                SerpentY, 420f, 30f, 15);
            next2 = HaulerUI.Button(table.transform, "", 262f, SerpentY, 100f, () =>
            {
                // Cycles through the users, so with 3 of them 2 goes to 0; Math.Max avoids a
                // modulo by zero when the list is empty.
                selected = (selected + 1) % Math.Max(1, users.Count);
                layout = -1L;
                feedback = "";
                next = 0f;
            }, 28f);
            Text pickup = LeftLabel(table.transform, "Pick-up chests", -310f,
                LabelsY, 280f, 26f, 15);
            pickup.color = HaulerPanel.Dim;
            Text dropoff = LeftLabel(table.transform, "Drop-off chests", 6f,
                LabelsY, 280f, 26f, 15);
            dropoff.color = HaulerPanel.Dim;
            leave = HaulerUI.Button(table.transform, "", -16f, LeaveY, 420f, () =>
            {
                SerpentRoute.Depot stop = Stop();
                // Sends the opposite of the current setting.
                if (stop != null) Send(SerpentNetwork.Action.Wait, !stop.Wait);
            }, 34f);
            InfoTip.Add(table.transform, new Vector2(214f,
                LeaveY + 5f),
                LeaveTip, 420f, 96f, false, InfoSize);

            empty = HaulerUI.Label(transform, "No serpent stops here yet.\nRide a serpent here and press Record route on it.",
                0f, 60f, 620f, 80f, 17);
            empty.alignment = TextAnchor.MiddleCenter;
            status = HaulerUI.Label(transform, "", 0f, StatusY, 620f, 44f, 16);
            status.alignment = TextAnchor.MiddleCenter;
            // Longer messages shrink to fit the line.
            status.resizeTextForBestFit = true;
            status.resizeTextMinSize = 11;
            status.resizeTextMaxSize = 16;

            // This window closes before the depot's name is asked for.
            HaulerUI.Button(transform, "Name depot", -80f, ButtonY, 132f, () =>
            {
                // The depot is held in a local because Close destroys this window first.
                SerpentDepot target = depot;
                Close();
                SerpentDepot.Ask(target);
            }, 38f);
            HaulerUI.Button(transform, "Close", 80f, ButtonY, 132f, () => Destroy(gameObject), 38f);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // 2500 is 50 squared, so the window closes beyond 50 units.
            if (!player || player.IsDead() || !depot || !depot.View || !depot.View.IsValid() ||
                (player.transform.position - depot.transform.position).sqrMagnitude > 2500f || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.35f;
            Refresh();
        }

        private void FindUsers()
        {
            // Keeps the selected serpent's id so the selection survives the list rebuild.
            ZDOID current = selected < users.Count ? users[selected].Serpent : ZDOID.None;
            users.Clear();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            List<ZDO> zdos = new List<ZDO>();
            // Loaded bodies and known travelling records can both list one serpent; seen keeps it
            // to one entry.
            foreach (SerpentBody body in SerpentBody.Loaded)
                if (body && body.View && body.View.IsValid()) zdos.Add(body.View.GetZDO());
            zdos.AddRange(SerpentTravel.Known);
            foreach (ZDO zdo in zdos)
            {
                if (zdo == null || !zdo.IsValid() || !seen.Add(zdo.m_uid)) continue;
                SerpentRoute route = SerpentRecord.Read(zdo)?.Route;
                if (route == null) continue;
                // End A is checked first, so a route with both ends at this depot is listed once,
                // as A.
                if (route.A.Structure != null && route.A.Structure.Chest == identity)
                    users.Add(new User { Serpent = zdo.m_uid, Depot = 0 });
                else if (route.B.Structure != null && route.B.Structure.Chest == identity)
                    users.Add(new User { Serpent = zdo.m_uid, Depot = 1 });
            }
            // The selected serpent stays selected when another comes or goes; if it is gone, the first one is shown.
            selected = Math.Max(0, users.FindIndex(user => user.Serpent == current));
        }

        private User Selected { get { return selected < users.Count ? users[selected] : null; } }

        private SerpentRoute.Depot Stop()
        {
            User user = Selected;
            // The route end at this depot, taken from the state just read, or null without a user
            // or a route.
            return user != null && state?.Route != null ? (user.Depot == 0 ? state.Route.A : state.Route.B) : null;
        }

        private void Refresh()
        {
            if (Time.unscaledTime >= nextUsers)
            {
                nextUsers = Time.unscaledTime + 2f;
                FindUsers();
            }
            // After 12 s without a reply the wait ends and the buttons come back.
            if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f)
            {
                feedback = "No reply from the server. Check the chests before trying again.";
                pending = Guid.Empty;
                layout = -1L;
            }
            string name = SerpentDepot.Named(depot.View.GetZDO());
            // An unnamed depot shows the default heading.
            heading.text = name.Length > 0 ? name : "Serpent depot";
            User user = Selected;
            ZDO zdo = user == null ? null : ZDOMan.instance?.GetZDO(user.Serpent);
            state = SerpentRecord.Read(zdo);
            SerpentRoute.Depot stop = Stop();
            table.SetActive(stop != null);
            empty.gameObject.SetActive(stop == null);
            status.text = pending != Guid.Empty ? "Saving..." : feedback;
            if (stop == null)
            {
                if (body) DestroyImmediate(body);
                layout = -1L;
                return;
            }
            // The opposite end, named in the label with letter B or A as the fallback.
            SerpentRoute.Depot other = user.Depot == 0 ? state.Route.B : state.Route.A;
            serpentValue.text = ": " + SerpentFleet.Label(SerpentRecord.CustomName(zdo), state.Identity) +
                " · to " + SerpentDepot.Label(other, user.Depot == 0 ? "B" : "A");
            // The Next button is shown only when more than one serpent uses this depot.
            next2.gameObject.SetActive(users.Count > 1);
            next2.GetComponentInChildren<Text>().text = (selected + 1) + " of " + users.Count + "  ›";
            leave.GetComponentInChildren<Text>().text = stop.Wait ? "Leave: when a pick-up chest is full" : "Leave: right away";
            leave.interactable = pending == Guid.Empty;
            // The record can change elsewhere, also from the other depot that shares it; the chest lists are rebuilt
            // whenever its settings revision or the selected serpent changes.
            if (layout == state.SettingsRevision && layoutSerpent == user.Serpent && body) return;
            Rebuild(user, stop);
        }

        private void Rebuild(User user, SerpentRoute.Depot stop)
        {
            // Recorded first, so Refresh skips the rebuild until the revision or the serpent
            // changes.
            layout = state.SettingsRevision;
            layoutSerpent = user.Serpent;
            if (body) DestroyImmediate(body);
            body = new GameObject("Chests", typeof(RectTransform));
            body.transform.SetParent(table.transform, false);
            RectTransform scroll = HaulerUI.Scroll(body.transform, "Chests", 0f, BoxY, 620f, BoxHeight);
            scroll.sizeDelta = new Vector2(620f, BoxHeight);
            // A line between the two columns.
            GameObject line = new GameObject("Column line", typeof(RectTransform), typeof(Image));
            line.transform.SetParent(scroll, false);
            ((RectTransform)line.transform).sizeDelta = new Vector2(2f, 200f);
            line.GetComponent<Image>().color = HaulerPanel.Line;
            line.GetComponent<Image>().raycastTarget = false;
            // Rows count down from the top of the box: a height of 214 gives top 107, row 0 at 85
            // and row 4 at -75.
            float top = scroll.rect.height * 0.5f;
            // While a request is pending, every row button is built disabled; Send and Completed
            // both force a rebuild, so they switch.
            bool idle = pending == Guid.Empty;
            for (int column = 0; column < 2; column++)
            {
                bool source = column == 0;
                List<FarmStorageState.Link> links = source ? stop.Sources : stop.Destinations;
                float x = Columns[column];
                // At most five rows per column.
                for (int i = 0; i < links.Count && i < 5; i++)
                {
                    // A copy of i for the closures below, so each button keeps its own row instead
                    // of the final loop value.
                    int row = i;
                    float y = top - 22f - i * RowPitch;
                    HaulerUI.Label(scroll, (i + 1) + ".", x + InfoSize, y, 28f, 32f, 15);
                    Button chest = HaulerUI.Button(scroll, HaulerUI.ChestName(links[i]), x + 135f, y, 206f, () =>
                    {
                        // Choose closes the window and starts picking a chest in the world; the
                        // row index replaces that link.
                        Choose(user, source, row);
                    }, 32f);
                    chest.interactable = idle;
                    Button remove = HaulerUI.Button(scroll, "✕", x + 268f, y, 36f, () =>
                    {
                        // Removes the link in this column and row.
                        Send(SerpentNetwork.Action.Remove, source, row);
                    }, 32f);
                    remove.GetComponentInChildren<Text>().color = HaulerPanel.Cross;
                    remove.interactable = idle;
                }
                // The Add button takes the row after the last link and is shown only while there
                // are fewer than five.
                if (links.Count < 5)
                {
                    Button add = HaulerUI.Button(scroll, "+ Add", x + 100f, top - 22f - links.Count * RowPitch,
                        200f, () => Choose(user, source, -1), 32f);
                    add.interactable = idle;
                }
            }
        }

        private void Choose(User user, bool source, int replace)
        {
            // Copied before Close destroys the window.
            ZDOID serpent = user.Serpent;
            int depot = user.Depot;
            Close();
            // Starts the pick with the serpent's id, its instance looked up from its record, the
            // depot end, the column and the row.
            SerpentSelection.Begin(serpent,
                FarmRecoveryRecord.Instance<SerpentBody>(ZDOMan.instance?.GetZDO(serpent)), depot, source, replace);
        }

        private void Send(SerpentNetwork.Action action, bool source = false, int index = -1)
        {
            User user = Selected;
            // Only one request at a time; without a record, a user or a network it does nothing.
            if (pending != Guid.Empty || state == null || user == null || !SerpentNetwork.Instance) return;
            SerpentNetwork.Command command = new SerpentNetwork.Command
            {
                Request = Guid.NewGuid(), Action = action, Subject = user.Serpent, SettingsRevision = state.SettingsRevision,
                Depot = user.Depot, Source = source, Index = index
            };
            pending = command.Request;
            sentAt = Time.unscaledTime;
            feedback = "";
            // A failed send ends the wait at once with a message.
            if (!SerpentNetwork.Instance.Request(command))
            {
                pending = Guid.Empty;
                feedback = "No connection. Try again once you're connected.";
            }
            // Forces a rebuild and an immediate refresh so the buttons show the new state.
            layout = -1L;
            next = 0f;
        }

        /// <summary>
        /// A serpent whose route uses this depot, and which end it uses: 0 for A, 1 for B.
        /// </summary>
        private sealed class User
        {
            internal ZDOID Serpent;
            internal int Depot;
        }
    }
}
