/*
 * Shows a window for one tamed serpent, where the player sets its route, travel mode and work
 * state. Open closes every other panel and selection, keeps one instance in the static field,
 * builds the widgets, refreshes them once and captures input. Update closes the window when the
 * player or serpent is gone or too far, and otherwise refreshes at most every 0.35 s from the
 * serpent's saved state. Each button goes through Send, which allows one command in flight,
 * tracked by its request id. A reply arrives through Completed, and a request with no reply is
 * dropped after 12 s.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Serpents
{
    internal sealed class SerpentPanel : MonoBehaviour
    {
        internal const float Height = 454f;
        private const float TitleY = 187f;
        private const float SummaryY = 151f;
        private const float WorkY = 113f;
        /// <summary>
        /// Tabs sit 48 units under the work button, at y = 65.
        /// </summary>
        private const float TabY = WorkY - 48f;
        private const float RouteY = 13f, ModeY = -35f, RecordY = -83f;
        private const float StatusY = -135f;
        private const float ButtonY = -184f;
        private const float Left = -307f;
        private const float InfoSize = 14f;
        private const string RouteTip = "Ride to a depot and press Record route. Drive to another " +
            "depot (up to 3,000 m) and press Finish route here. Then add chests on each depot.";
        /// <summary>
        /// The single open panel; Open closes any previous one before assigning it.
        /// </summary>
        private static SerpentPanel active;

        private SerpentBody serpent;
        private SerpentState state;
        private Text heading;
        private Text summary;
        private Text status;
        private Text routeWord;
        private Text routeValue;
        private Text workLabel;
        private InfoTip routeTip;
        private Button work;
        private Button removeRoute;
        private Button record;
        private Button finish;
        private Button cancel;
        private Button mode;
        private Color workColor;
        /// <summary>
        /// Unscaled time of the next Refresh; setting it to 0 forces a refresh on the next Update.
        /// </summary>
        private float next;
        /// <summary>
        /// Id of the command awaiting a reply; Guid.Empty means none, and while it is set, Send
        /// refuses new commands and buttons are disabled.
        /// </summary>
        private Guid pending;
        /// <summary>
        /// Send time of the pending command, used for the 12 s reply timeout in Refresh.
        /// </summary>
        private float sentAt;
        private string feedback = "";

        internal static bool Visible => active && active.isActiveAndEnabled;

        internal static void Close()
        {
            // DestroyImmediate runs OnDestroy at once, so the event is unhooked and active cleared
            // before a new panel is created in the same call.
            if (active) DestroyImmediate(active.gameObject);
        }

        internal static void Open(SerpentBody body)
        {
            // No window is opened for an invalid body, on a headless instance, or without a front
            // GUI canvas.
            if (!body || !body.View || !body.View.IsValid()
                || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            Close();
            SerpentDepotPanel.Close();
            SerpentSelection.Cancel();
            FarmCommandWand.Clear();
            HaulerSelection.Cancel();
            GeneralSelection.Cancel();
            var root = HaulerUI.Root("Runebound serpent", 700f, Height);
            active = root.AddComponent<SerpentPanel>();
            active.serpent = body;
            SerpentMap.Watch(body);
            // Subscribed here and unsubscribed in OnDestroy, so a closed panel gets no replies.
            if (SerpentNetwork.Instance)
                SerpentNetwork.Instance.Completed += active.Completed;
            // If building fails, destroying the root runs OnDestroy, which unhooks the event and
            // clears active before the error is rethrown.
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
            HaulerInput.Capture();
        }

        private void OnDestroy()
        {
            if (SerpentNetwork.Instance)
                SerpentNetwork.Instance.Completed -= Completed;
            // Only cleared when it still points here, because a replacement may already be
            // assigned.
            if (active == this) active = null;
            HaulerInput.Refresh();
        }

        private void Completed(Guid request, string message)
        {
            // Replies to other requests, or to one already dropped by the timeout, are ignored.
            if (request != pending) return;
            feedback = message;
            pending = Guid.Empty;
            next = 0f;
        }

        /// <summary>
        /// HaulerUI.Label takes a centre x, so half the width is added to make left the left edge;
        /// Left = -307 with width 110 gives a centre of -252.
        /// </summary>
        private static Text LeftLabel(Transform parent, string text, float left, float y,
            float width, float height = 30f, int size = 16)
            => HaulerUI.Label(parent, text, left + width * 0.5f, y, width, height, size);

        private void Build()
        {
            heading = HaulerUI.Label(transform, "", 0f, TitleY, 620f, 40f, 28);
            heading.alignment = TextAnchor.MiddleCenter;
            summary = HaulerUI.Label(transform, "", 0f, SummaryY, 620f, 28f, 15);
            summary.alignment = TextAnchor.MiddleCenter;
            summary.color = HaulerPanel.Dim;
            work = HaulerUI.Button(transform, "Work: On", 0f, WorkY, 290f, ToggleWork, 32f);
            workLabel = work.GetComponentInChildren<Text>();
            workColor = workLabel.color;
            Button[] tabs = HaulerUI.Tabs(transform, new[] { "Route", "Cargo" }, TabY, null, choice =>
            {
                // Only the Cargo tab (index 1) acts: it swaps this panel for the cargo panel, and
                // the serpent is captured first because Close destroys this component.
                if (choice != 1) return;
                var target = serpent;
                Close();
                SerpentCargoPanel.Open(target);
            });
            HaulerUI.ShowPage(null, tabs, 0);
            routeWord = LeftLabel(transform, "Route", Left, RouteY, 110f, size: 16);
            routeTip = InfoTip.Add(transform, new Vector2(-247f, 18f), RouteTip, 420f, 96f,
                true, InfoSize);
            routeValue = LeftLabel(transform, "", -239f, RouteY, 520f, size: 16);
            removeRoute = HaulerUI.Button(transform, "✕", 285f, RouteY, 36f,
                () => Send(SerpentNetwork.Action.ClearRoute), 32f);
            removeRoute.GetComponentInChildren<Text>().color = HaulerPanel.Cross;
            record = HaulerUI.Button(transform, "Record route", 0f, RecordY, 260f,
                () => Send(SerpentNetwork.Action.Record), 30f);
            finish = HaulerUI.Button(transform, "Finish route here", -90f, RecordY, 200f,
                () => Send(SerpentNetwork.Action.FinishRecording), 30f);
            cancel = HaulerUI.Button(transform, "Cancel", 90f, RecordY, 132f,
                () => Send(SerpentNetwork.Action.CancelDraft), 30f);
            mode = HaulerUI.Button(transform, "Mode: ride", 0f, ModeY, 220f,
                () => { if (state != null) Send(SerpentNetwork.Action.Mode,
                    state.TravelMode == SerpentState.Mode.Passenger ? 1 : 0); }, 30f);
            status = HaulerUI.Label(transform, "", 0f, StatusY, 620f, 44f, 16);
            status.alignment = TextAnchor.MiddleCenter;
            status.resizeTextForBestFit = true;
            status.resizeTextMinSize = 11;
            status.resizeTextMaxSize = 16;
            HaulerUI.Button(transform, "Rename", -80f, ButtonY, 132f, () =>
            {
                // The serpent is copied before Close destroys the panel.
                var target = serpent;
                Close();
                SerpentNaming.Ask(target);
            }, 38f);
            HaulerUI.Button(transform, "Close", 80f, ButtonY, 132f, () => Destroy(gameObject), 38f);
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            // The window closes on a dead or missing player, an invalid or dead serpent, a
            // distance over 40 m (compared squared, against 1600), or Escape.
            if (!player || player.IsDead() || !serpent || !serpent.View || !serpent.View.IsValid()
                || serpent.Character.IsDead()
                || (player.transform.position - serpent.transform.position).sqrMagnitude > 40f * 40f
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 0.35f;
                Refresh();
            }
        }

        /// <summary>
        /// Builds the text after the Route label; for example ": from A · 1,234 of " followed by
        /// the limit while recording, ": unfinished" for a stopped draft, ": none yet" with no
        /// route, and ": A – B · 1,234 m" for a saved route.
        /// </summary>
        internal static string RouteText(SerpentState s)
        {
            var draft = s.Draft;
            if (draft != null && draft.Recording)
                return ": from " + SerpentDepot.Label(draft.A, "A") + " · " +
                    draft.Length.ToString("N0", CultureInfo.InvariantCulture) + " of " +
                    SerpentRoute.Limit;
            if (draft != null) return ": unfinished";
            if (s.Route == null) return ": none yet";
            return ": " + SerpentDepot.Label(s.Route.A, "A") + " – " +
                SerpentDepot.Label(s.Route.B, "B") + " · " +
                s.Route.Length.ToString("N0", CultureInfo.InvariantCulture) + " m";
        }

        private void Refresh()
        {
            global::ZDO z = serpent.View.GetZDO();
            state = SerpentRecord.Read(z);
            // With no readable state yet, only the status line changes and the other widgets keep
            // their last values.
            if (state == null)
            {
                status.text = "Serpent info isn't loaded yet. Try again in a moment.";
                return;
            }
            // A request without a reply after 12 s is dropped so that the buttons work again.
            if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12f)
            {
                pending = Guid.Empty;
                feedback = "No reply from the server. Check the window before trying again.";
            }
            long me = Player.m_localPlayer.GetPlayerID();
            bool ride = state.TravelMode == SerpentState.Mode.Passenger;
            bool busy = pending != Guid.Empty;
            SerpentRoute draft = state.Draft;
            bool recording = draft != null && draft.Recording;
            // With no draft, anyone counts as the editor.
            bool editor = draft == null || draft.Editor == me;

            heading.text = SerpentFleet.Label(SerpentRecord.CustomName(z), state.Identity);
            string journey = PlainStatus.Say(SerpentRecord.Status(z));
            journey = SerpentDepot.Say(journey, state.Route);
            int hold = SerpentFleet.Count(state.Cargo);
            // Reads "Idle" when there is no journey status, and gets " · hold N of 50" appended
            // when the cargo count is positive.
            summary.text = (string.IsNullOrEmpty(journey) ? "Idle" : journey) +
                (hold > 0 ? " · hold " + hold + " of " + 50 : "");
            // Holding either depot of the route counts as work being off.
            bool fleetWork = state.Route != null &&
                (state.Route.A.Hold || state.Route.B.Hold);
            PostWorkButton.Style(work, workLabel, workColor, !ride && !fleetWork);
            work.interactable = !ride && state.Route != null && draft == null && !busy;
            routeWord.text = recording ? "Recording" : "Route";
            // Puts the info tip just after the measured width of the Route word (at least 10) plus
            // a 9-unit gap, so a word 50 wide gives x = -248, and the value label is centred 268
            // units further at 20.
            float tipX = Left + Mathf.Max(routeWord.preferredWidth, 10f) + 2f + 7f;
            ((RectTransform)routeTip.transform).anchoredPosition = new Vector2(tipX, 18f);
            ((RectTransform)routeValue.transform).anchoredPosition =
                new Vector2(tipX + 7f + 1f + 260f, RouteY);
            routeValue.text = RouteText(state);
            removeRoute.gameObject.SetActive(state.Route != null && draft == null);
            // Removing or recording a route needs ride mode, an empty hold and no pending command.
            removeRoute.interactable = ride && !state.HasCargo && !busy;
            record.gameObject.SetActive(draft == null && state.Route == null);
            record.interactable = ride && !state.HasCargo && !busy;
            finish.gameObject.SetActive(recording && editor);
            finish.interactable = !busy;
            // A draft can be cancelled by its editor or by the serpent's owner.
            cancel.gameObject.SetActive(draft != null && (editor || state.OwnerPlayer == me));
            cancel.interactable = !busy;
            ((RectTransform)cancel.transform).anchoredPosition =
                new Vector2(recording && editor ? 90f : 0f, RecordY);
            mode.GetComponentInChildren<Text>().text = ride ? "Mode: ride" : "Mode: carry cargo";
            mode.interactable = draft == null && !busy;
            // The status line shows the first that applies: saving, the last reply, someone else
            // recording, recording instructions, or a hint to switch to ride mode.
            status.text = busy ? "Saving..." :
                !string.IsNullOrEmpty(feedback) ? feedback :
                draft != null && !editor ? "Another player is recording a route for this serpent." :
                recording ? "Drive to another serpent depot, then press Finish route here." :
                !ride && state.Route == null ? "Switch Mode to ride to record a route." : "";
        }

        private void ToggleWork()
        {
            if (state?.Route == null) return;
            // on is true when neither depot is held, so sending it asks to hold both ends; if
            // either is held, false is sent to release them.
            bool on = !state.Route.A.Hold && !state.Route.B.Hold;
            Send(SerpentNetwork.Action.FleetHold, source: on);
        }

        private void Send(SerpentNetwork.Action action, int amount = 0, bool source = false)
        {
            // Only one command is in flight at a time, and none is sent before state loads or
            // without the network component.
            if (pending != Guid.Empty || state == null || !SerpentNetwork.Instance) return;
            var command = new SerpentNetwork.Command
            {
                Request = Guid.NewGuid(),
                Action = action,
                Subject = serpent.View.GetZDO().m_uid,
                SettingsRevision = state.SettingsRevision,
                Source = source,
                Amount = amount,
            };
            pending = command.Request;
            sentAt = Time.unscaledTime;
            feedback = "";
            // When the request cannot be sent, pending is cleared at once instead of waiting for
            // the timeout.
            if (!SerpentNetwork.Instance.Request(command))
            {
                pending = Guid.Empty;
                feedback = "No connection. Try again once you're connected.";
            }
            // An immediate refresh shows "Saving..." and the disabled buttons.
            next = 0f;
        }
    }
}
