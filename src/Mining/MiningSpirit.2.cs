using System;
using System.Linq;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Mining
{
	/// <summary>Native owner-side controller.</summary>
	internal sealed class MiningSpirit : MonoBehaviour, Interactable
	{
		internal const string TokenKey = "fenvelor.mining.worker.v1";
		internal const string AnchorKey = "fenvelor.mining.anchor.v1";
		internal const string SlotKey = "fenvelor.mining.index.v1";
		internal const float Speed = 8f, IdleSpeed = 3.5f, HomeRing = 4.5f, OuterRing = 6.3f, HomeHeight = 1.6f, GroundClearance = 0.38f;
		/// <summary>
		/// Counts as warded only when the character is flagged to be skipped as an AI target and
		/// also carries this component.
		/// </summary>
		internal static bool Warded(Character character) => character && character.m_aiSkipTarget && character.GetComponent<MiningSpirit>();
		/// <summary>
		/// State and homePost are refreshed every 0.2 s by FixedUpdate; readRevision holds the
		/// record's DataRevision at the last read, so State is rebuilt only when that revision
		/// changes.
		/// </summary>
		internal ZNetView View; internal MiningState State; ZDO record; ZDO homePost; Character character; Rigidbody body; float nextRead, yawVelocity; Vector3 velocity, hover; uint readRevision;
		/// <summary>
		/// Shows the stored slot index counted from one, so slot 0 reads "Orebringer 1". Without a
		/// valid view the label also falls back to 1.
		/// </summary>
		internal string Label => "Orebringer " + ((View && View.IsValid()) ? View.GetZDO().GetInt(SlotKey) + 1 : 1);
		/// <summary>
		/// Heal starts one second after Awake and repeats every ten seconds until OnDestroy cancels
		/// it.
		/// </summary>
		void Awake() { View = GetComponent<ZNetView>(); character = GetComponent<Character>(); body = GetComponent<Rigidbody>(); InvokeRepeating(nameof(Heal), 1, 10); }
		/// <summary>
		/// Normally shows the state's own status. When the shrine's work is disabled, the text
		/// depends on whether an action is still running: a running action finishes first.
		/// </summary>
		internal string WorkStatus => !PostWork.Disabled(homePost) ? State?.Status ?? "Waiting for shrine" : !(State?.CurrentAction ?? false) ? "Work disabled - idle at shrine" : "Finishing current section; Work OFF next";
		/// <summary>
		/// When the model has a MiningEye child, it becomes both head and eye of the character.
		/// </summary>
		void Start() { var humanoid = GetComponent<Character>(); var eye = transform.Find("MiningEye"); if (humanoid && eye) humanoid.m_head = humanoid.m_eye = eye; }
		/// <summary>
		/// Hold presses and other players' interactions are refused; only the local player opens
		/// the cargo panel.
		/// </summary>
		public bool Interact(Humanoid user, bool hold, bool alt) { if (hold || user != Player.m_localPlayer) return false; MiningCargoPanel.Open(this); return true; }
		/// <summary>
		/// Reads the record directly if State is not loaded yet. When no state exists at all, a
		/// null post is handed to the selection logic.
		/// </summary>
		public bool UseItem(Humanoid user, ItemDrop.ItemData item) { if (user != Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false; var state = State ?? MiningRecord.Read(MiningRecord.For(this)); return MiningSelection.Use(state == null ? null : MiningRecord.Post(state), this, user, item); }
		/// <summary>
		/// Only the owner heals. On the first call the stored timestamp defaults to now, so zero
		/// seconds have passed and nothing is healed. Later calls convert the tick difference to
		/// seconds before passing it to the healing formula.
		/// </summary>
		void Heal() { if (!View || !View.IsValid() || !View.IsOwner() || !ZNet.instance || !EnvMan.instance || !character || character.IsDead()) return; long now = MiningNetwork.Now; ZDO zdo = View.GetZDO(); long previous = zdo.GetLong("fenvelor.spirit.healedAt", now); zdo.Set("fenvelor.spirit.healedAt", now); float healed = FarmSpirit.HealingAmount(character.GetHealth(), character.GetMaxHealth(), (now - previous) / (double)TimeSpan.TicksPerSecond, EnvMan.instance.m_dayLengthSec); if (healed > 0) character.Heal(healed, false); }
		// No monster AI, random movement, or stray target can move it.
		void FixedUpdate() {
			// The record refresh below runs on every client, not just the owner, so the ward flag
			// and State stay current everywhere.
			if (!View || !View.IsValid() || !character || character.IsDead() || !ZNet.instance) return;
			if (Time.unscaledTime >= nextRead) {
				// The refresh uses unscaled time, so it keeps its 0.2 s cadence regardless of time
				// scale.
				nextRead = Time.unscaledTime + .2f;
				// The record is reacquired when it is invalid or the manager maps its id to a
				// different instance. Clearing State forces a full re-read.
				if (record == null || !record.IsValid() || ZDOMan.instance.GetZDO(record.m_uid) != record) { record = MiningRecord.For(this); State = null; }
				// Re-read the record only when its data revision changed, at the scheduler cadence.
				if (record != null && (State == null || record.DataRevision != readRevision)) { State = MiningRecord.Read(record); readRevision = record.DataRevision; }
				// The home post is found again through the state under the same staleness test. It
				// stays null while no state exists.
				if (homePost == null || !homePost.IsValid() || ZDOMan.instance.GetZDO(homePost.m_uid) != homePost) homePost = State == null ? null : MiningRecord.Post(State);
				character.m_aiSkipTarget = MiningAttachment.Warded(homePost);
				// Hover is recomputed only while a current job is being worked; otherwise the last
				// value is kept.
				if (State?.Current != null && State.Working) hover = MiningWork.Hover(State.Current, State.Slot);
			}
			// Only the owner moves the body; other clients stop after the refresh.
			if (State == null || !View.IsOwner() || !body) return;
			bool settling = IdleGrace.Settling(View.GetZDO().m_uid, OnJob(State));
			// With no goal the spirit stops where it is and clears the blocked flag.
			if (!Goal(State, homePost, hover, ZNet.instance.GetTimeSeconds(), FarmWorkerInventory.IsOpen(record, MiningNetwork.Now), settling, out Vector3 target, out bool fly, out float radius)) { velocity = Vector3.zero; MiningDungeon.Blocked(View.GetZDO(), false); return; }
			// When no route exists, the blocked flag is set and the spirit stays in place. It
			// still turns toward its facing target and publishes that rotation.
			if (!MiningDungeon.Next(View.GetZDO().m_uid, transform.position, target, out Vector3 dungeon, out bool homeSafe, OwnPile(State))) { velocity = Vector3.zero; MiningDungeon.Blocked(View.GetZDO(), true); FarmSpiritTravel.FaceTarget(character, body, Facing(State, target), ref yawVelocity, Time.fixedDeltaTime); View.GetZDO().SetRotation(body.rotation); return; }
			// A home-safe waypoint is reached by placing the spirit on it directly, provided the
			// census accepts that point; otherwise nothing changes this tick.
			if (homeSafe) { if (!FarmCensus.Point(dungeon).IsValid) return; velocity = Vector3.zero; MiningDungeon.Blocked(View.GetZDO(), false); body.position = dungeon; transform.position = dungeon; View.GetZDO().SetPosition(dungeon); return; }
			// Lifts the waypoint so it stays at least 0.38 m above the ground.
			if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(dungeon, out float ground)) dungeon.y = Mathf.Max(dungeon.y, ground + GroundClearance);
			bool inside = MiningDungeon.Interior(transform.position); if (inside) velocity = Vector3.zero;
			// Inside interiors the spirit moves at a fixed speed with no momentum. Outside,
			// SmoothDamp with a 0.28 s smoothing time is used. Both results are clamped to the
			// work radius around the anchor.
			Vector3 next = inside ? Step(transform.position, dungeon, State.Anchor, radius, fly, Time.fixedDeltaTime) : MiningDungeon.Clamp(Vector3.SmoothDamp(transform.position, dungeon, ref velocity, .28f, fly ? Speed : IdleSpeed, Time.fixedDeltaTime), State.Anchor, radius);
			// Inside an interior, a step that passes through geometry is not taken; the spirit is
			// marked blocked and a new path is requested.
			if (inside && !MiningCryptMotion.Clear(transform.position, next)) { MiningDungeon.Blocked(View.GetZDO(), true); MiningDungeon.Repath(View.GetZDO().m_uid); return; }
			// A step onto a point the census rejects is skipped without touching the blocked flag.
			if (!FarmCensus.Point(next).IsValid) return;
			MiningDungeon.Blocked(View.GetZDO(), false);
			// While flying, the spirit faces the waypoint rather than the next step. Position goes
			// to body, transform and ZDO, so other clients see the move.
			FarmSpiritTravel.FaceTarget(character, body, Facing(State, fly ? dungeon : next), ref yawVelocity, Time.fixedDeltaTime); body.position = next; transform.position = next; View.GetZDO().SetPosition(next); View.GetZDO().SetRotation(body.rotation);
		}
		/// <summary>
		/// The deposit of the active job while working; otherwise the last deposit used.
		/// </summary>
		internal static ZDOID OwnPile(MiningState state) => state.Current == null || !state.Working ? state.LastDeposit : state.Current.Deposit;
		// During work, face the work center; travel, hover, and home idle face their movement target.
		internal static Vector3 Facing(MiningState state, Vector3 travel) => state.Current == null || state.Phase != MiningState.Step.Dig && state.Phase != MiningState.Step.Extract && state.Phase != MiningState.Step.Gather || MiningExcavation.IsWait(state.Current.Section) || MiningExcavation.IsVisit(state.Current.Section) ? travel : state.Current.Center;
		/// <summary>
		/// Compares only the horizontal direction. A near-zero target direction counts as aligned.
		/// A dot product of 0.985 allows about ten degrees of deviation.
		/// </summary>
		internal static bool Aligned(Vector3 forward, Vector3 toward) { forward.y = toward.y = 0; return toward.sqrMagnitude < 1e-4f || forward.sqrMagnitude > 1e-4f && Vector3.Dot(forward.normalized, toward.normalized) >= .985f; }
		/// <summary>
		/// On a job when a request is pending, a current job is being worked, or a delivery has a
		/// chest or link to fly to.
		/// </summary>
		internal static bool OnJob(MiningState state) => state.Pending || state.Current != null && state.Working || state.Phase == MiningState.Step.Deliver && (state.PendingChest ?? state.DeliverLink) != null;
		internal static bool Goal(MiningState state, ZDO homePost, Vector3 hover, double seconds, bool inventoryOpen, bool settling, out Vector3 target, out bool flying, out float radius) {
			// The radius comes from the current job, else the home post, else 1000. Shrine pause
			// means the worker is alive, no action is running, and the post has work disabled.
			target = Vector3.zero; flying = false; radius = state.Current != null ? state.Current.Radius : homePost != null ? MiningPost.Radius(homePost) : 1000; bool shrinePaused = state.Living && !state.CurrentAction && PostWork.Disabled(homePost);
			// A pending request, an open inventory or a holding phase yields no goal, except under
			// shrine pause, which always goes on to idle.
			if (!shrinePaused && (state.Pending || inventoryOpen)) return false; if (!shrinePaused && Holding(state)) return false;
			var deposit = state.PendingChest ?? state.DeliverLink;
			// The radius is widened enough to reach the hover point, but by no more than 20 m. For
			// example, radius 10 with hover 25 m from the anchor gives min(max(10, 25.1), 30) =
			// 25.1.
			if (!shrinePaused && state.Current != null && state.Working) { target = hover; flying = true; radius = Mathf.Min(Mathf.Max(radius, MiningDungeon.Distance(state.Anchor, hover) + .1f), radius + 20); }
			else if (!shrinePaused && state.Phase == MiningState.Step.Deliver && deposit != null) { target = deposit.Position + Vector3.up * .8f; flying = true; }
			else { if (!shrinePaused && settling || FarmSpiritTravel.IdleResting(seconds, state.Worker)) return false; target = PostIdleTarget(state, seconds); }
			// Every goal, including delivery targets, is clamped into the radius around the
			// anchor.
			target = MiningDungeon.Clamp(target, state.Anchor, radius); return true; }
		/// <summary>
		/// Elapsed time is clamped to one second, so a long frame moves at most 8 m when flying or
		/// 3.5 m when idle.
		/// </summary>
		internal static Vector3 Step(Vector3 from, Vector3 target, Vector3 anchor, float radius, bool flying, float elapsed) => MiningDungeon.Clamp(Vector3.MoveTowards(from, target, (flying ? Speed : IdleSpeed) * Mathf.Clamp(elapsed, 0, 1)), anchor, radius);
		/// <summary>
		/// Searching, or idling with a travel time still set, keeps the spirit in place.
		/// </summary>
		internal static bool Holding(MiningState state) => state.Phase == MiningState.Step.Search || (state.Phase == MiningState.Step.Idle && state.TravelUntil > 0);
		/// <summary>
		/// Example: slot 9 is on lane 1, at angle π/4 + π/8 = 3π/8, with radius 4.5 + 1.8 = 6.3
		/// (OuterRing), raised 1.6 m above the anchor.
		/// </summary>
		internal static Vector3 HomeAnchor(MiningState state) => HomeSpot(state.Anchor, state.Slot);
		// Eight spokes per ring; each further ring is offset by half a spoke and lies 1.8 m farther out.
			internal static Vector3 HomeSpot(Vector3 anchor, int slot) { int lane = slot / 8; float angle = slot % 8 * (Mathf.PI / 4) + lane * (Mathf.PI / 8), radius = HomeRing + lane * 1.8f; return anchor + new Vector3(Mathf.Cos(angle) * radius, HomeHeight, Mathf.Sin(angle) * radius); }
		/// <summary>
		/// The idle wander is reduced to a horizontal offset of at most 0.6 m. It adds a vertical
		/// bob of 0.15 m, with the slot shifting the phase so spirits do not bob in step.
		/// </summary>
		internal static Vector3 PostIdleTarget(MiningState state, double seconds) { Vector3 station = FarmSpiritTravel.IdleTarget(Vector3.zero, 30, seconds, state.Worker), offset = Vector3.ClampMagnitude(new Vector3(station.x, 0, station.z), 1) * .6f; return MiningClearance.Home(state.Anchor, state.Slot, HomeAnchor(state)) + offset + Vector3.up * (.15f * Mathf.Sin((float)seconds * 1.7f + state.Slot)); }
		void OnDestroy() => CancelInvoke();
	}

	/// <summary>
	/// Replaces the prefab's own look with the embedded mining spirit model, fitted to the capsule
	/// collider.
	/// </summary>
	internal static class MiningSpiritVisual
	{
		internal const string Resource = "Fenvelor.Art.MiningSpiritV002";
		internal const string ModelPath = "assets/fenvelor/blender/miningspiritv002/miningspiritv002.prefab";
		internal const string ModelName = "MiningSpiritModel", PickaxeName = "ImplementPivot";
		internal const float Height = .77f;
		internal static readonly Color Tint = new(1, .85f, .25f, 1);
		internal static GameObject Model() => EmbeddedArt.Asset<GameObject>(Resource, ModelPath);

		internal static void Apply(GameObject prefab) {
			var source = Model(); var body = prefab.GetComponent<CapsuleCollider>();
			// Without the embedded model, a capsule collider or a Character, the prefab cannot be
			// built, so setup throws.
			if (!source || !body || !prefab.GetComponent<Character>()) throw new InvalidOperationException("Mining spirit model/native body unavailable.");
			foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
			// Existing renderers are hidden before the new model is added, so the model's own
			// renderers stay visible.
			foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; renderer.forceRenderingOff = true; }
			var visual = UnityEngine.Object.Instantiate(source, prefab.transform, false); visual.name = ModelName;
			// Scale the model's mesh bounds to a share of the collider height and center it on the collider.
			Vector3[] verts = source.GetComponentsInChildren<MeshFilter>().SelectMany(m => m.sharedMesh.vertices.Select(v => source.transform.InverseTransformPoint(m.transform.TransformPoint(v)))).ToArray();
			// Example: a collider of height 2 gives the model a target height of 1.54; a mesh
			// spanning y 0.5 to 2.5 gets scale 0.77.
			float low = verts.Min(v => v.y), high = verts.Max(v => v.y), scale = body.height * Height / (high - low);
			// Continuing the example, with collider center 1 the offset is 1 − 0.77 − 0.385 =
			// −0.155. That puts the mesh between 0.23 and 1.77, centered on the collider.
			visual.transform.localScale = Vector3.one * scale; visual.transform.localPosition = Vector3.up * (body.center.y - body.height * Height * .5f - low * scale);
			// Every child takes the prefab's layer, so the model renders and collides like the
			// body.
			foreach (var t in visual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = prefab.layer;
			// The sway effect receives the model transform and the collider center to move around.
			prefab.AddComponent<FarmSpiritSway>().Initialize(visual.transform, body.center);
		}
	}
}
