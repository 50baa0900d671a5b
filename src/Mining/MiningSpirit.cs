/*
 * Drives a mining worker spirit. A Unity component re-reads its shared record a few times a second
 * and re-parses its state only when the record's revision changes. Only on the network owner does
 * it pick a goal, ask the dungeon pathing for the next waypoint and move the body there, writing
 * position and rotation back to the network object. Static helpers decide the goal, facing, on-job
 * status and home slot positions, and need no instance. A separate static class hides the prefab's
 * native visuals and fits an embedded model to its capsule collider.
 */
using System;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Mining
{
    internal sealed class MiningSpirit : MonoBehaviour, Interactable
    {
        internal const string TokenKey = "fenvelor.mining.worker.v1";
        internal const string AnchorKey = "fenvelor.mining.anchor.v1";
        internal const string SlotKey = "fenvelor.mining.index.v1";
        internal const float Speed = 8f, IdleSpeed = 3.5f, HomeHeight = 1.6f, GroundClearance = 0.38f;
        internal ZNetView View;
        internal MiningState State;
        private ZDO record, homePost;
        private Character character;
        private Rigidbody body;
        private float nextRead, yawVelocity;
        private Vector3 velocity, hover;
        private uint readRevision;
        internal const float HomeRing = 4.5f, OuterRing = 6.3f;
        /// <summary>
        /// The slot index is stored zero-based and shown one-based, so slot 0 reads "Orebringer 1";
        /// without a valid view it also shows 1.
        /// </summary>
        internal string Label => "Orebringer " + ((View && View.IsValid() ? View.GetZDO().GetInt(SlotKey, 0) : 0) + 1);
        /// <summary>
        /// When work is disabled at the post, the text depends on whether an action is still
        /// running; otherwise it uses the state's own status, or a waiting message when no state is
        /// cached yet.
        /// </summary>
        internal string WorkStatus => PostWork.Disabled(homePost)
            ? (State?.CurrentAction == true ? "Finishing current section; Work OFF next" : "Work disabled - idle at shrine")
            : State?.Status ?? "Waiting for shrine";
        private void Awake()
        {
            View = GetComponent<ZNetView>(); character = GetComponent<Character>(); body = GetComponent<Rigidbody>();
            // Heal runs every 10 seconds after a 1 second delay; OnDestroy cancels it.
            InvokeRepeating("Heal", 1f, 10f);
        }
        private void Start()
        {
            Character c = GetComponent<Character>(); Transform eye = transform.Find("MiningEye");
            // The head and eye are pointed at the MiningEye child only when both the character and
            // that child exist.
            if (c && eye) c.m_head = c.m_eye = eye;
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Returning false for holds and for other players lets the interaction go unhandled.
            if (hold || user != Player.m_localPlayer) return false;
            MiningCargoPanel.Open(this); return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
            // Falls back to reading the record directly when FixedUpdate has not cached a state
            // yet.
            MiningState state = State ?? MiningRecord.Read(MiningRecord.For(this));
            return MiningSelection.Use(state == null ? null : MiningRecord.Post(state), this, user, item);
        }
        private void Heal()
        {
            if (!View || !View.IsValid() || !View.IsOwner() || !ZNet.instance || !EnvMan.instance || !character || character.IsDead()) return;
            // On the first call the stored time defaults to now, so no time has passed and the
            // heal amount starts from zero elapsed time.
            long now = MiningNetwork.Now; ZDO z = View.GetZDO(); long last = z.GetLong("fenvelor.spirit.healedAt", now); z.Set("fenvelor.spirit.healedAt", now);
            float h = FarmSpirit.HealingAmount(character.GetHealth(), character.GetMaxHealth(), (now - last) / 1e7, EnvMan.instance.m_dayLengthSec);
            if (h > 0f) character.Heal(h, false);
        }
        private void FixedUpdate()
        {
            if (!View || !View.IsValid() || !character || character.IsDead() || !ZNet.instance) return;
            if (Time.unscaledTime >= nextRead)
            {
                // Uses unscaled time so record reads stay at five per second whatever the game's
                // time scale.
                nextRead = Time.unscaledTime + 0.2f;
                // The cached record is dropped when it is invalid or when its id now maps to a
                // different object; clearing State forces a fresh read.
                if (record == null || !record.IsValid() || ZDOMan.instance.GetZDO(record.m_uid) != record)
                {
                    record = MiningRecord.For(this); State = null;
                }
                // State is parsed again only when the record's revision moved past the one last
                // read.
                if (record != null && (State == null || record.DataRevision != readRevision)) { State = MiningRecord.Read(record); readRevision = record.DataRevision; }
                // The home post is looked up again only when stale, and becomes null while no
                // state is cached.
                if (homePost == null || !homePost.IsValid() || ZDOMan.instance.GetZDO(homePost.m_uid) != homePost) homePost = State == null ? null : MiningRecord.Post(State);
                // Hover is refreshed only while working, so between reads the last value stays in
                // use.
                if (State != null && State.Current != null && State.Working) hover = MiningWork.Hover(State.Current, State.Slot);
            }
            // Non-owners stop here and only keep state for display; movement is the owner's alone.
            if (State == null || !View.IsOwner() || !body) return;
            bool settling = IdleGrace.Settling(View.GetZDO().m_uid, OnJob(State)); Vector3 target; bool flying; float radius;
            if (!Goal(State, homePost, hover, ZNet.instance.GetTimeSeconds(), FarmWorkerInventory.IsOpen(record, MiningNetwork.Now), settling, out target, out flying, out radius)) { velocity = Vector3.zero; MiningDungeon.Blocked(View.GetZDO(), false); return; }
            Vector3 plan; bool arrived;
            // Without a next waypoint the spirit is flagged blocked but still turns toward its
            // facing point, and the rotation is saved.
            if (!MiningDungeon.Next(View.GetZDO().m_uid, transform.position, target, out plan, out arrived, OwnPile(State))) { velocity = Vector3.zero; MiningDungeon.Blocked(View.GetZDO(), true); FarmSpiritTravel.FaceTarget(character, body, Facing(State, target), ref yawVelocity, Time.fixedDeltaTime); View.GetZDO().SetRotation(body.rotation); return; }
            // On arrival the body snaps exactly to the waypoint, but only if that point is valid.
            if (arrived) { if (!FarmCensus.Point(plan).IsValid) return; velocity = Vector3.zero; MiningDungeon.Blocked(View.GetZDO(), false); body.position = plan; transform.position = plan; View.GetZDO().SetPosition(plan); return; }
            float ground; if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(plan, out ground)) plan.y = Mathf.Max(plan.y, ground + GroundClearance);
            // Inside an interior the smoothing velocity is reset and a plain linear step is used
            // instead of SmoothDamp.
            bool confined = MiningDungeon.Interior(transform.position); if (confined) velocity = Vector3.zero;
            float attached = MiningAttachment.Speed(homePost);
            // Outside, SmoothDamp uses a 0.28 s smoothing time with a top speed of 8 times the
            // attachment speed when flying, or IdleSpeed otherwise; both branches stay clamped
            // within radius of the anchor.
            Vector3 next = confined ? Step(transform.position, plan, State.Anchor, radius, flying, attached, Time.fixedDeltaTime) : MiningDungeon.Clamp(Vector3.SmoothDamp(transform.position, plan, ref velocity, 0.28f, flying ? 8f * attached : IdleSpeed, Time.fixedDeltaTime), State.Anchor, radius);
            // A blocked interior step does not move the body; it flags the spirit blocked and asks
            // for a new path.
            if (confined && !MiningCryptMotion.Clear(transform.position, next)) { MiningDungeon.Blocked(View.GetZDO(), true); MiningDungeon.Repath(View.GetZDO().m_uid); return; }
            if (!FarmCensus.Point(next).IsValid) return;
            MiningDungeon.Blocked(View.GetZDO(), false);
            FarmSpiritTravel.FaceTarget(character, body, Facing(State, flying ? plan : next), ref yawVelocity, Time.fixedDeltaTime);
            body.position = next; transform.position = next; View.GetZDO().SetPosition(next); View.GetZDO().SetRotation(body.rotation);
        }
        /// <summary>
        /// The pile it owns is the current job's deposit while working, and the last deposit
        /// otherwise.
        /// </summary>
        internal static ZDOID OwnPile(MiningState state) { return state.Current == null || !state.Working ? state.LastDeposit : state.Current.Deposit; }
        internal static Vector3 Facing(MiningState state, Vector3 travel)
        {
            // During dig, extract or gather on a section that is neither a wait nor a visit, it
            // faces the section center, or the deposit position for pits; in every other case it
            // faces its travel point.
            return state.Current == null || (state.Phase != MiningState.Step.Dig && state.Phase != MiningState.Step.Extract && state.Phase != MiningState.Step.Gather || MiningExcavation.IsWait(state.Current.Section) || MiningExcavation.IsVisit(state.Current.Section))
                ? travel : !MiningPit.Is(state.Current.Section) ? state.Current.Center : state.Current.DepositPosition;
        }
        internal static bool Aligned(Vector3 forward, Vector3 toward)
        {
            forward.y = toward.y = 0f;
            // Only horizontal direction counts; a dot of 0.985 allows about 10 degrees of error,
            // and a near-zero target direction always counts as aligned.
            return toward.sqrMagnitude < 0.0001f || (forward.sqrMagnitude > 0.0001f && Vector3.Dot(forward.normalized, toward.normalized) >= 0.985f);
        }
        internal static bool OnJob(MiningState state)
        {
            // && binds tighter than ||, so delivery counts only in the Deliver phase with a chest
            // or link set.
            return state.Pending || state.Current != null && state.Working || state.Phase == MiningState.Step.Deliver && (state.PendingChest ?? state.DeliverLink) != null;
        }
        internal static bool Goal(MiningState state, ZDO homePost, Vector3 hover, double seconds, bool inventoryOpen, bool settling, out Vector3 target, out bool flying, out float radius)
        {
            // The radius falls back from the current job to the post's radius, and to 1000 when
            // neither exists.
            target = Vector3.zero; flying = false; radius = state.Current != null ? state.Current.Radius : homePost != null ? MiningPost.Radius(homePost) : 1000f;
            // When disabled, the pending, inventory, holding, work and delivery branches are all
            // skipped, so the spirit goes idle at the shrine.
            bool disabled = state.Living && !state.CurrentAction && PostWork.Disabled(homePost);
            if (!disabled && (state.Pending || inventoryOpen)) return false;
            if (!disabled && Holding(state)) return false;
            FarmStorageState.Link destination = state.PendingChest ?? state.DeliverLink;
            // The radius grows to reach the hover point plus 0.1 but by at most 20: radius 10 with
            // hover at 25 gives 25.1, and hover at 40 gives 30.
            if (!disabled && state.Current != null && state.Working) { target = hover; flying = true; radius = Mathf.Min(Mathf.Max(radius, MiningDungeon.Distance(state.Anchor, hover) + 0.1f), radius + 20f); }
            else if (!disabled && state.Phase == MiningState.Step.Deliver && destination != null) { target = destination.Position + Vector3.up * 0.8f; flying = true; }
            else
            {
                // Parsed as (!disabled && settling) || resting, so idle rest also holds a disabled
                // spirit in place.
                if (!disabled && settling || FarmSpiritTravel.IdleResting(seconds, state.Worker)) return false;
                target = PostIdleTarget(state, seconds);
            }
            // Every returned target is clamped to the radius around the anchor.
            target = MiningDungeon.Clamp(target, state.Anchor, radius); return true;
        }
        internal static Vector3 Step(Vector3 from, Vector3 target, Vector3 anchor, float radius, bool flying, float speed, float elapsed)
        {
            // Elapsed time is capped at 1 s, so a long frame moves the spirit at most one second's
            // distance.
            return MiningDungeon.Clamp(Vector3.MoveTowards(from, target, (flying ? 8f * speed : IdleSpeed) * Mathf.Clamp(elapsed, 0f, 1f)), anchor, radius);
        }
        internal static bool Holding(MiningState state) { return state.Phase == MiningState.Step.Search || state.Phase == MiningState.Step.Idle && state.TravelUntil > 0L; }
        internal static Vector3 HomeAnchor(MiningState state) { return HomeSpot(state.Anchor, state.Slot); }
        /// <summary>
        /// Eight slots share a ring 45 degrees apart, and each outer ring is turned 22.5 degrees
        /// and sits 1.8 further out. Slot 9 is on ring 1 at 67.5 degrees with radius 6.3, which
        /// equals OuterRing.
        /// </summary>
        internal static Vector3 HomeSpot(Vector3 anchor, int slot) { int ring = slot / 8; float angle = slot % 8 * 0.7853982f + ring * 0.3926991f, radius = HomeRing + ring * 1.8000002f; return anchor + new Vector3(Mathf.Cos(angle) * radius, HomeHeight, Mathf.Sin(angle) * radius); }
        internal static Vector3 PostIdleTarget(MiningState state, double seconds)
        {
            Vector3 drift = FarmSpiritTravel.IdleTarget(Vector3.zero, 30f, seconds, state.Worker);
            // The drift is flattened and capped at length 1, then scaled, so the idle spot wanders
            // at most 0.6 from home.
            Vector3 planar = Vector3.ClampMagnitude(new Vector3(drift.x, 0f, drift.z), 1f) * 0.6f;
            Vector3 home = MiningClearance.Home(state.Anchor, state.Slot, HomeAnchor(state));
            // A 0.15 vertical bob is phase-shifted by the slot, so neighbouring spirits do not bob
            // in step.
            return home + planar + Vector3.up * (0.15f * Mathf.Sin((float)seconds * 1.7f + state.Slot));
        }
        private void OnDestroy() { CancelInvoke(); }
    }

    internal static class MiningSpiritVisual
    {
        internal const string Resource = "Fenvelor.Art.MiningSpiritV002", ModelPath = "assets/fenvelor/blender/miningspiritv002/miningspiritv002.prefab", ModelName = "MiningSpiritModel", PickaxeName = "ImplementPivot";
        internal const float Height = 0.77f; internal static readonly Color Tint = new Color(1f, 0.85f, 0.25f, 1f);
        internal static GameObject Model() { return EmbeddedArt.Asset<GameObject>(Resource, ModelPath); }
        internal static void Apply(GameObject prefab)
        {
            GameObject source = Model(); CapsuleCollider collider = prefab.GetComponent<CapsuleCollider>();
            // Any missing piece throws, so a prefab is never left half converted.
            if (!source || !collider || !prefab.GetComponent<Character>()) throw new InvalidOperationException("Mining spirit model/native body unavailable.");
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
            // The native LODs and renderers are switched off rather than removed, so the body and
            // its components stay intact.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; renderer.forceRenderingOff = true; }
            GameObject model = UnityEngine.Object.Instantiate(source, prefab.transform, false); model.name = ModelName;
            // Gathers all mesh vertices in the source root's space so the height measured covers
            // every part of the model.
            Vector3[] vertices = Enumerable.ToArray(Enumerable.SelectMany(source.GetComponentsInChildren<MeshFilter>(), delegate (MeshFilter m) { return Enumerable.Select(m.sharedMesh.vertices, delegate (Vector3 v) { return source.transform.InverseTransformPoint(m.transform.TransformPoint(v)); }); }));
            float minY = Enumerable.Min(vertices, delegate (Vector3 v) { return v.y; }), maxY = Enumerable.Max(vertices, delegate (Vector3 v) { return v.y; });
            // Scales the model to 0.77 of the collider height: a height of 2 with a mesh span of
            // 0.5 gives a target of 1.54 and a scale of 3.08.
            float target = collider.height * Height, scale = target / (maxY - minY); model.transform.localScale = Vector3.one * scale;
            // Shifts the scaled mesh bottom so the model's height is centered on the collider's
            // center.
            model.transform.localPosition = Vector3.up * (collider.center.y - target * 0.5f - minY * scale);
            // Children take the prefab's layer so they render and collide like the body.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = prefab.layer;
            prefab.AddComponent<FarmSpiritSway>().Initialize(model.transform, collider.center);
        }
    }
}
