/*
 * Shows a panel for one serpent depot that lists the serpents whose recorded route ends at this
 * depot and lets the player edit that end's chests and leave mode. Open builds the panel and keeps
 * it in a static field, so only one exists at a time. Update closes it when the player dies, walks
 * off or presses Escape, and otherwise refreshes about three times a second; the serpent list is
 * rescanned every two seconds. Edits go to SerpentNetwork as commands with a request id, and the
 * panel locks its controls until Completed returns that id or twelve seconds pass.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Serpents
{
	internal sealed class SerpentDepotPanel : MonoBehaviour
	{
		internal const float Height = 560.0f;
		const float TitleY = 240.0f, SerpentY = 200.0f, LabelsY = 160.0f, BoxY = 40.0f, BoxHeight = 214.0f, RowPitch = 40.0f;
		const float LeaveY = -108.0f, StatusY = -152.0f, ButtonY = -235.0f, Left = -307.0f, InfoSize = 14.0f, Column = -145.0f;
		const string SerpentTip = "Each serpent has its own chests here. Pick-up chests: sent to the other depot. Drop-off chests: what the serpent brings goes in.";
		const string LeaveTip = "When a pick-up chest is full: waits until one is. Right away: takes what is there and goes. With no pick-up chests here it always goes right away.";
		/// <summary>
		/// The panel that is open now; OnDestroy clears it only when it still points at the
		/// instance being destroyed, so replacing a panel leaves the new one in place.
		/// </summary>
		static SerpentDepotPanel active;
		SerpentDepot depot;
		/// <summary>
		/// identity is the id that route ends are matched against; pending is the id of the
		/// unanswered request, or Guid.Empty when none is outstanding.
		/// </summary>
		Guid identity, pending;
		int selected;
		/// <summary>
		/// The settings revision the chest rows were last built from; code sets it to -1 to ask
		/// Refresh to rebuild the rows.
		/// </summary>
		long layout = -1;
		string feedback = "";
		SerpentState state;
		Text heading, serpentValue, status, empty, listLabel;
		Button next, leave;
		GameObject table, body;
		readonly List<User> users = new List<User>();
		ZDOID layoutSerpent;
		/// <summary>
		/// next_ is when Update next refreshes, so setting it to 0 refreshes on the next frame;
		/// sentAt marks when the pending request went out, for the timeout.
		/// </summary>
		float next_, nextUsers, sentAt;

		internal static bool Visible
		{
			get { return active && active.isActiveAndEnabled; }
		}

		internal static void Close()
		{
			if (active) UnityEngine.Object.DestroyImmediate(active.gameObject);
		}

		/// <summary>
		/// Gives up when the depot has no valid view or no GUI exists, and warns the player when
		/// the depot's identity cannot be read yet.
		/// </summary>
		internal static void Open(SerpentDepot target)
		{
			var z = target ? target.View : null;
			if (z == null || !z.IsValid() || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
			if (!SerpentDepot.Identity(z.GetZDO(), out var identity))
			{
				FarmCommandWand.Say("This depot is still settling. Try again in a moment.");
				return;
			}
			// Closes every other panel and selection first so that only this panel holds input.
			Close();
			SerpentPanel.Close();
			SerpentSelection.Cancel();
			FarmCommandWand.Clear();
			HaulerSelection.Cancel();
			GeneralSelection.Cancel();
			var root = HaulerUI.Root("Fenvelor serpent depot", 700.0f, Height);
			active = root.AddComponent<SerpentDepotPanel>();
			active.depot = target;
			active.identity = identity;
			// Subscribed before Build so a reply cannot be missed; OnDestroy unsubscribes,
			// including when the catch below destroys the root.
			if (SerpentNetwork.Instance) SerpentNetwork.Instance.Completed += active.Completed;
			try
			{
				active.Build();
				active.Refresh();
			}
			catch
			{
				UnityEngine.Object.DestroyImmediate(root);
				throw;
			}
			HaulerInput.Capture();
		}

		void OnDestroy()
		{
			if (SerpentNetwork.Instance) SerpentNetwork.Instance.Completed -= Completed;
			if (active == this) active = null;
			HaulerInput.Refresh();
		}

		/// <summary>
		/// Replies to other requests are ignored; a matching reply shows its message, unlocks the
		/// controls and forces an immediate rebuild.
		/// </summary>
		void Completed(Guid request, string message)
		{
			if (request != pending) return;
			feedback = message;
			pending = Guid.Empty;
			layout = -1;
			next_ = 0.0f;
		}

		static Text LeftLabel(Transform parent, string text, float left, float y, float width, float height = 30.0f, int size = 16)
		{
			return HaulerUI.Label(parent, text, left + width * 0.5f, y, width, height, size);
		}

		void Build()
		{
			heading = HaulerUI.Label(transform, "", 0.0f, TitleY, 620.0f, BoxY, 28);
			heading.alignment = TextAnchor.MiddleCenter;
			table = new GameObject("Serpent stop", typeof(RectTransform));
			table.transform.SetParent(transform, false);
			var serpentLabel = LeftLabel(table.transform, "Serpent", Left, SerpentY, 100.0f, 30.0f, 15);
			// The tip sits after the label, which counts as at least 52 wide; with a preferred
			// width of 40 this gives -307 + 52 + 9 = -246, and the value text starts 8 further
			// right.
			float tipX = Left + Mathf.Max(serpentLabel.preferredWidth, 52.0f) + 2.0f + 7.0f;
			InfoTip.Add(table.transform, new Vector2(tipX, 205.0f), SerpentTip, 420.0f, 96.0f, true, InfoSize);
			serpentValue = LeftLabel(table.transform, "", tipX + 7.0f + 1.0f, SerpentY, 420.0f, 30.0f, 15);
			next = HaulerUI.Button(table.transform, "", 262.0f, SerpentY, 100.0f, delegate
			{
				// Cycles through serpents and wraps around, for example 2 back to 0 with three
				// users; Math.Max prevents a modulo by zero when the list is empty.
				selected = (selected + 1) % Math.Max(1, users.Count);
				layout = -1;
				feedback = "";
				next_ = 0.0f;
			}, 28.0f);
			listLabel = LeftLabel(table.transform, "", -155.0f, LabelsY, 300.0f, 26.0f, 15);
			listLabel.color = HaulerPanel.Dim;
			leave = HaulerUI.Button(table.transform, "", -16.0f, LeaveY, 420.0f, delegate
			{
				// Sends the opposite of the stop's current Wait setting, so the button toggles
				// between the two leave modes.
				var stopData = Stop();
				if (stopData != null) Send(SerpentNetwork.Action.Wait, !stopData.Wait);
			}, 34.0f);
			InfoTip.Add(table.transform, new Vector2(214.0f, -103.0f), LeaveTip, 420.0f, 96.0f, false, InfoSize);
			empty = HaulerUI.Label(transform, "No serpent stops here yet.\nRide a serpent here and press Record route on it.", 0.0f, 60.0f, 620.0f, 80.0f, 17);
			empty.alignment = TextAnchor.MiddleCenter;
			status = HaulerUI.Label(transform, "", 0.0f, StatusY, 620.0f, 44.0f, 16);
			status.alignment = TextAnchor.MiddleCenter;
			status.resizeTextForBestFit = true;
			status.resizeTextMinSize = 11;
			status.resizeTextMaxSize = 16;
			HaulerUI.Button(transform, "Name depot", -80.0f, ButtonY, 132.0f, delegate
			{
				// The depot is copied to a local before Close destroys this panel, then the naming
				// prompt opens for it.
				var d = depot;
				Close();
				SerpentDepot.Ask(d);
			}, 38.0f);
			HaulerUI.Button(transform, "Close", 80.0f, ButtonY, 132.0f, delegate
			{
				UnityEngine.Object.Destroy(gameObject);
			}, 38.0f);
		}

		void Update()
		{
			var player = Player.m_localPlayer;
			// The panel stays open only within 50 units of the depot, since 2500 is 50 squared.
			bool usable = player && !player.IsDead() && depot && depot.View != null && depot.View.IsValid() && (player.transform.position - depot.transform.position).sqrMagnitude <= 2500.0f && !Input.GetKeyDown(KeyCode.Escape);
			if (!usable)
			{
				Close();
				return;
			}
			if (Time.unscaledTime >= next_)
			{
				next_ = Time.unscaledTime + 0.35f;
				Refresh();
			}
		}

		/// <summary>
		/// Gathers serpent records from loaded bodies and from known travelling serpents and skips
		/// any uid seen twice. It keeps each serpent whose route's A or B end uses this depot and
		/// records the end as 0 or 1, checking A first. The serpent that was selected stays
		/// selected; if it is gone, FindIndex returns -1 and the selection falls back to 0.
		/// </summary>
		void FindUsers()
		{
			var previous = selected < users.Count ? users[selected].Serpent : ZDOID.None;
			users.Clear();
			var bodies = new HashSet<ZDOID>();
			var zdos = new List<ZDO>();
			foreach (var body2 in SerpentBody.Loaded) if (body2 && body2.View && body2.View.IsValid()) zdos.Add(body2.View.GetZDO());
			zdos.AddRange(SerpentTravel.Known);
			foreach (var zdo in zdos)
			{
				if (zdo == null || !zdo.IsValid() || !bodies.Add(zdo.m_uid)) continue;
				var route = SerpentRecord.Read(zdo)?.Route;
				if (route == null) continue;
				if (route.A.Structure != null && route.A.Structure.Chest == identity) users.Add(new User { Serpent = zdo.m_uid, Depot = 0 });
				else if (route.B.Structure != null && route.B.Structure.Chest == identity) users.Add(new User { Serpent = zdo.m_uid, Depot = 1 });
			}
			selected = Math.Max(0, users.FindIndex(delegate(User user) { return user.Serpent == previous; }));
		}

		User Selected
		{
			get { return selected < users.Count ? users[selected] : null; }
		}

		SerpentRoute.Depot Stop()
		{
			var user = Selected;
			// Returns the route end for this depot (A for 0, B for 1), or null when no serpent is
			// selected or its record has no route.
			return user == null || state == null || state.Route == null ? null : user.Depot == 0 ? state.Route.A : state.Route.B;
		}

		void Refresh()
		{
			if (Time.unscaledTime >= nextUsers)
			{
				nextUsers = Time.unscaledTime + 2.0f;
				FindUsers();
			}
			// After twelve seconds without a reply the request is dropped and the player is told
			// to check the chests.
			if (pending != Guid.Empty && Time.unscaledTime - sentAt > 12.0f)
			{
				feedback = "No reply from the server. Check the chests before trying again.";
				pending = Guid.Empty;
				layout = -1;
			}
			string named = SerpentDepot.Named(depot.View.GetZDO());
			heading.text = named.Length > 0 ? named : "Serpent depot";
			var user = Selected;
			var zdo = user == null ? null : ZDOMan.instance?.GetZDO(user.Serpent);
			state = SerpentRecord.Read(zdo);
			var stop = Stop();
			table.SetActive(stop != null);
			empty.gameObject.SetActive(stop == null);
			status.text = pending != Guid.Empty ? "Saving..." : feedback;
			if (stop == null)
			{
				if (body) UnityEngine.Object.DestroyImmediate(body);
				layout = -1;
				return;
			}
			// The other end of the route, named in the serpent line as B or A.
			var current = user.Depot == 0 ? state.Route.B : state.Route.A;
			// This depot is the pick-up end when its end index equals the route's PickUp index,
			// which decides whether the list shows sources or destinations.
			bool source = user.Depot == state.Route.PickUp;
			serpentValue.text = ": " + SerpentFleet.Label(SerpentRecord.CustomName(zdo), state.Identity) + (source ? " · picks up here for " : " · drops off here from ") + SerpentDepot.Label(current, user.Depot == 0 ? "B" : "A");
			listLabel.text = source ? "Pick-up chests" : "Drop-off chests";
			leave.gameObject.SetActive(source);
			next.gameObject.SetActive(users.Count > 1);
			next.GetComponentInChildren<Text>(true).text = (selected + 1) + " of " + users.Count + "  ›";
			leave.GetComponentInChildren<Text>(true).text = stop.Wait ? "Leave: when a pick-up chest is full" : "Leave: right away";
			leave.interactable = pending == Guid.Empty;
			// The chest rows are rebuilt only when the revision or the serpent changes, or when
			// the rows are missing.
			if (layout != state.SettingsRevision || layoutSerpent != user.Serpent || !body) Rebuild(user, stop);
		}

		void Rebuild(User user, SerpentRoute.Depot stop)
		{
			layout = state.SettingsRevision;
			layoutSerpent = user.Serpent;
			if (body) UnityEngine.Object.DestroyImmediate(body);
			body = new GameObject("Chests", typeof(RectTransform));
			body.transform.SetParent(table.transform, false);
			var box = HaulerUI.Scroll(body.transform, "Chests", 0.0f, BoxY, 620.0f, BoxHeight);
			box.sizeDelta = new Vector2(620.0f, BoxHeight);
			float top = box.rect.height * 0.5f, column = Column;
			bool editable = pending == Guid.Empty;
			bool source = user.Depot == state.Route.PickUp;
			var list = source ? stop.Sources : stop.Destinations;
			// Shows at most five chests; row is copied so that each button's delegate keeps its
			// own index.
			for (int at = 0; at < list.Count && at < 5; at++)
			{
			int row = at;
			// Rows step down 40 from the top, so row 0 sits at top - 22 and row 2 at top - 102.
			float y = top - 22.0f - at * RowPitch;
			HaulerUI.Label(box, (at + 1) + ".", column + InfoSize, y, 28.0f, 32.0f, 15);
			HaulerUI.Button(box, HaulerUI.ChestName(list[at]), column + 135.0f, y, 206.0f, delegate
			{
				Choose(user, source, row);
			}, 32.0f).interactable = editable;
			var remove = HaulerUI.Button(box, "✕", column + 268.0f, y, 36.0f, delegate
			{
				Send(SerpentNetwork.Action.Remove, source, row);
			}, 32.0f);
			remove.GetComponentInChildren<Text>().color = HaulerPanel.Cross;
			remove.interactable = editable;
			}
			// The Add button takes the next free row slot and is shown only while fewer than five
			// chests are listed.
			if (list.Count < 5)
			{
				HaulerUI.Button(box, "+ Add", column + 100.0f, top - 22.0f - list.Count * RowPitch, 200.0f, delegate
				{
					Choose(user, source, -1);
				}, 32.0f).interactable = editable;
			}
		}

		/// <summary>
		/// Copies the serpent and depot end before Close destroys the panel, then starts chest
		/// selection; a replace index of -1 adds a chest instead of replacing one.
		/// </summary>
		void Choose(User user, bool source, int replace)
		{
			var subject = user.Serpent;
			int depotIndex = user.Depot;
			Close();
			var body2 = FarmRecoveryRecord.Instance<SerpentBody>(ZDOMan.instance?.GetZDO(subject));
			SerpentSelection.Begin(subject, body2, depotIndex, source, replace);
		}

		/// <summary>
		/// Allows only one request at a time and sends the revision it was based on; when Request
		/// returns false, the controls unlock again with a connection message.
		/// </summary>
		void Send(SerpentNetwork.Action action, bool source = false, int index = -1)
		{
			var user = Selected;
			if (pending != Guid.Empty || state == null || user == null || !SerpentNetwork.Instance) return;
			var command = new SerpentNetwork.Command
			{
				Request = Guid.NewGuid(), Action = action, Subject = user.Serpent, SettingsRevision = state.SettingsRevision,
				Depot = user.Depot, Source = source, Index = index
			};
			pending = command.Request;
			sentAt = Time.unscaledTime;
			feedback = "";
			if (!SerpentNetwork.Instance.Request(command))
			{
				pending = Guid.Empty;
				feedback = "No connection. Try again once you're connected.";
			}
			layout = -1;
			next_ = 0.0f;
		}

		sealed class User
		{
			internal ZDOID Serpent;
			internal int Depot;
		}
	}
}
