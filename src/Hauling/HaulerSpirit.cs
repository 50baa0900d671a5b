/*
 * Moves a hauler spirit and keeps its networked record in step. Every 0.2 s FixedUpdate
 * re-resolves the state record and home post, and rereads State when the record's data revision
 * changes. On the owner it then chooses between flying a corridor from the movement graph toward a
 * target or muster point, returning to its home slot, or drifting idle, and writes the chosen
 * position into the body, transform and ZDO. Each flight leg is a curve to the next waypoint, and
 * the leg's endpoint is saved under LegKey so a replanned corridor can resume. A repeating Heal
 * restores health from ticks elapsed since a stored timestamp, and the static helpers that place
 * home, visit and idle points are shared with Goal, which reports a destination without moving.
 */
using System;
using System.Collections.Generic;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Hauling;

internal sealed class HaulerSpirit : MonoBehaviour, Interactable {
    internal const string TokenKey = "fenvelor.hauler.worker.v1";
    internal const string AnchorKey = "fenvelor.hauler.anchor.v1";
    internal const string SlotKey = "fenvelor.hauler.index.v1";
    internal const string LegKey = "fenvelor.hauler.leg.v1";
    internal const float HomeHeight = 1.6f;
    private const float HomeReach = 1.3f;
    internal const float VisitHeight = 2f;
    /// <summary>
    /// Default for a missing leg; NaN makes every distance test fail, so Leg writes whenever
    /// nothing is stored.
    /// </summary>
    internal static readonly Vector3 NoLeg = new(float.NaN, float.NaN, float.NaN);
    internal ZNetView View;
    internal HaulerState State;
    private ZDO record;
    private ZDO homePost;
    private Character character;
    private Rigidbody body;
    private readonly Queue<Vector3> route = new();
    private float nextRead;
    private float speed;
    private float distance;
    private float total;
    private float yawVelocity;
    private Vector3 start, end, bend;
    private Vector3 idleVelocity;
    private bool activeFlight;
    /// <summary>
    /// Data revision of the record at the last read; any change triggers a fresh read.
    /// </summary>
    private uint readRevision;
    private Vector3 idleAnchor;
    private Vector3 routeTarget;
    private bool wasIdle;
    private HaulerRange.Graph routeGraph;

    internal string Label => "Haulwright " + (View && View.IsValid() ? View.GetZDO().GetInt(SlotKey, 0) + 1 : 1);
    /// <summary>
    /// With work disabled at the post and no muster, shows the finishing text while an action runs
    /// and the idle text otherwise; else the state's own status.
    /// </summary>
    internal string WorkStatus => PostWork.Disabled(homePost) && State?.Mustering != true ? State?.CurrentAction == true ? "Finishing current action; Work OFF next" : "Work disabled - idle at shrine" : State?.Status ?? "Waiting for shrine";

    /// <summary>
    /// Holds while an action is pending, while the worker inventory is open unless guiding, or
    /// while the status text matches exactly.
    /// </summary>
    internal static bool HoldMovement(HaulerState state, bool inventoryOpen) =>
        state.Pending || (inventoryOpen && !state.Guiding) || state.Status == "Waiting for chest turn";
    internal static bool OnJob(HaulerState state) =>
        state.Pending || state.Mustering || state.Guiding || state.Phase == HaulerState.Step.Approach ||
        (state.Phase == HaulerState.Step.Probe && state.Delivering && !FarmCargo.Empty(state.Cargo));
    internal static bool BetweenJobs(HaulerState state) =>
        IdlePhase(state) || (state.Phase == HaulerState.Step.Probe && !OnJob(state));
    /// <summary>
    /// &amp;&amp; binds before ||, so WaitForDestination is idle only without a visit chest, and
    /// Muster only once MusterUntil is set.
    /// </summary>
    internal static bool IdlePhase(HaulerState state) =>
        state.Phase == HaulerState.Step.Idle ||
        state.Phase == HaulerState.Step.WaitForDestination && state.VisitChest == null ||
        (state.Phase == HaulerState.Step.Muster && state.MusterUntil != 0);

    private void Awake() {
        View = GetComponent<ZNetView>();
        character = GetComponent<Character>();
        body = GetComponent<Rigidbody>();
        // First heal after 1 s, then every 10 s, until OnDestroy cancels it.
        InvokeRepeating(nameof(Heal), 1f, 10f);
    }

    private void Start() => AlignNativeReferences();

    internal void AlignNativeReferences() {
        Character c = GetComponent<Character>();
        Transform eye = transform.Find("HaulerEye");
        if (c && eye) c.m_head = c.m_eye = eye;
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
        // Only a tap, not a hold, by the local player opens the panel.
        if (hold || user != (Humanoid)Player.m_localPlayer) return false;
        HaulerPanel.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        if (user != (Humanoid)Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
        if (!user.IsItemEquiped(item)) user.EquipItem(item);
        FarmCommandWand.Clear();
        HaulerPanel.Open(this);
        return true;
    }

    private void Heal() {
        // Only the owner heals, so the stored timestamp advances in one place.
        if (!View || !View.IsValid() || !View.IsOwner() || !ZNet.instance || !EnvMan.instance ||
            !character || character.IsDead()) return;
        long now = HaulerNetwork.Now;
        ZDO regen = View.GetZDO();
        // A missing timestamp defaults to now, so the first call sees zero elapsed time; ticks
        // convert to seconds, e.g. 100,000,000 ticks give 10 s.
        long last = regen.GetLong("fenvelor.spirit.healedAt", now);
        regen.Set("fenvelor.spirit.healedAt", now);
        float restore = FarmSpirit.HealingAmount(character.GetHealth(), character.GetMaxHealth(),
            (now - last) / (double)TimeSpan.TicksPerSecond, EnvMan.instance.m_dayLengthSec);
        if (restore > 0) character.Heal(restore, false);
    }

    private void FixedUpdate() {
        if (!View || !View.IsValid() || !character || character.IsDead() || !ZNet.instance) return;
        if (Time.unscaledTime >= nextRead) {
            nextRead = Time.unscaledTime + 0.2f;
            // Re-resolves the record when it is missing, invalid, or no longer the instance ZDOMan
            // holds for its id, and drops State so it is read again.
            if (record == null || !record.IsValid() || ZDOMan.instance.GetZDO(record.m_uid) != record) {
                record = HaulerRecord.For(this);
                State = null;
            }
            if (record is not null && (State is null || record.DataRevision != readRevision)) {
                State = HaulerRecord.Read(record);
                readRevision = record.DataRevision;
            }
            if (homePost == null || !homePost.IsValid() || ZDOMan.instance.GetZDO(homePost.m_uid) != homePost)
                homePost = State == null ? null : HaulerRecord.Post(State);
        }
        // Non-owners only refresh State; movement runs on the owner alone.
        if (State == null || !View.IsOwner() || !body) return;
        // A living spirit with no action or muster in progress, at a post with work disabled,
        // flies home and ignores the movement holds.
        bool disabledPreFerry = State.Living && !State.CurrentAction && !State.Mustering && PostWork.Disabled(homePost);
        if (!disabledPreFerry && HoldMovement(State, FarmWorkerInventory.IsOpen(record, HaulerNetwork.Now))) {
            speed = 0;
            idleVelocity = Vector3.zero;
            return;
        }
        HaulerRange.Graph movementGraph = HaulerRange.Get(State);
        if (!ReferenceEquals(routeGraph, movementGraph)) {
            // A new graph keeps the planned route only if its connections match; otherwise the
            // flight is replanned.
            if (!movementGraph.SameConnections(routeGraph)) { activeFlight = false; route.Clear(); }
            routeGraph = movementGraph;
        }
        if (!movementGraph.Contains(transform.position)) return;
        FarmStorageState.Link activeTarget = State.Phase == HaulerState.Step.Visit ? State.VisitChest : State.Link;
        bool mustering = State.Phase == HaulerState.Step.Muster;
        // Muster flies only until MusterUntil is set; Approach and Visit fly only with a target.
        bool flying = !disabledPreFerry && (mustering ? State.MusterUntil == 0
            : (State.Phase == HaulerState.Step.Approach || State.Phase == HaulerState.Step.Visit) && activeTarget != null);
        bool betweenJobs = BetweenJobs(State);
        // While settling, the spirit neither returns home nor drifts idle.
        bool settling = !disabledPreFerry && IdleGrace.Settling(View.GetZDO().m_uid, flying || OnJob(State));
        bool returningHome = (disabledPreFerry || !flying && betweenJobs && !settling) &&
            !mustering && !AtHome(State, transform.position) &&
            (disabledPreFerry || State.Phase != HaulerState.Step.WaitForDestination || State.VisitChest == null);
        Vector3 goal;
        if (returningHome || flying) {
            wasIdle = false;
            Vector3 steeringGoal = returningHome ? State.Anchor : mustering ? State.MusterAt : activeTarget.Position;
            Vector3 point = movementGraph.Clamp(returningHome ? HomeAnchor(State)
                : mustering ? HaulerMuster.Anchor(State) : steeringGoal + Vector3.up * .8f);
            if (!returningHome && !mustering && HaulerFuel.Eligible(HaulerFuel.Resolve(activeTarget))) point = movementGraph.Clamp(HaulerFuel.Point(activeTarget));
            if (!returningHome && !mustering && State.Phase == HaulerState.Step.Visit) point = movementGraph.Clamp(VisitPoint(activeTarget));
            // A steering goal outside the graph ends the flight and leaves the spirit where it is
            // for this step.
            if (!movementGraph.Contains(steeringGoal)) { activeFlight = false; return; }
            // Replans only with no active flight or when the target point moved more than 0.1
            // units (0.01 squared).
            if (!activeFlight || (routeTarget - point).sqrMagnitude > 0.01f) {
                route.Clear();
                List<Vector3> corridor = movementGraph.Route(transform.position, point);
                for (int k = 0; k < corridor.Count; k++) corridor[k] = movementGraph.Clamp(corridor[k]);
                // The queue starts at the corridor index Resume picks for the stored leg endpoint,
                // so a replanned spirit can carry on its current leg.
                int first = HaulerRange.Resume(corridor, View.GetZDO().GetVec3(LegKey, NoLeg));
                for (int i = first; i < corridor.Count; i++) route.Enqueue(corridor[i]);
                routeTarget = point;
            }
            if (route.Count == 0) return;
            // Drops waypoints closer than 0.6 units (0.36 squared) but keeps the last; setting
            // distance to total marks the old leg as done.
            while (route.Count > 1 && (transform.position - route.Peek()).sqrMagnitude < .36f) {
                route.Dequeue();
                distance = total;
            }
            goal = route.Peek();
            // A new leg starts whenever the waypoint changes; bend is zero, so the curve is a
            // straight line with a small vertical wave.
            if (!activeFlight || (goal - end).sqrMagnitude > .01f) {
                // Measure the curve length over 20 samples.
                activeFlight = true; start = transform.position; end = goal; distance = 0; bend = Vector3.zero;
                Leg(View.GetZDO(), end);
                total = 0;
                Vector3 previous = start;
                for (int i = 1; i <= 20; i++) {
                    Vector3 sample = Curve(start, end, bend, i / 20f);
                    total += Vector3.Distance(previous, sample);
                    previous = sample;
                }
                // The floor keeps the later division by total from hitting zero.
                total = Mathf.Max(total, .01f);
            }
            float remaining = Mathf.Max(0, total - distance);
            // Speed eases by 12 units/s per second toward the smaller of the attachment speed and
            // sqrt(24 × remaining), so it brakes near the end: 1.5 units left caps it at 6.
            speed = Mathf.MoveTowards(speed, Mathf.Min(HaulerAttachment.Speed(homePost), Mathf.Sqrt(24 * remaining)),
                12 * Time.fixedDeltaTime);
            // A 0.08 units/s floor keeps a leg from stalling before its end.
            distance = Mathf.Min(total, distance + Mathf.Max(.08f, speed) * Time.fixedDeltaTime);
            goal = Curve(start, end, bend, distance / total);
        } else {
            activeFlight = false; speed = 0;
            bool visitIdle = !disabledPreFerry && State.Phase == HaulerState.Step.WaitForDestination && State.VisitChest != null;
            bool musterIdle = !disabledPreFerry && mustering;
            // Outside idle phases, and with work not disabled, the spirit stays put.
            if (!disabledPreFerry && !betweenJobs) return;
            if (settling) { idleVelocity = Vector3.zero; return; }
            if (!wasIdle) {
                // Captured once on entering idle; flying or returning home resets it.
                idleAnchor = visitIdle ? transform.position - Vector3.up * 1.1f : HomeAnchor(State);
                wasIdle = true;
            }
            if (FarmSpiritTravel.IdleResting(ZNet.instance.GetTimeSeconds(), State.Worker)) { idleVelocity = Vector3.zero; return; }
            Vector3 idleGoal = visitIdle ? State.VisitChest.Position : idleAnchor;
            if (visitIdle && HaulerFuel.Eligible(HaulerFuel.Resolve(State.VisitChest))) idleGoal = HaulerFuel.Point(State.VisitChest);
            goal = musterIdle ? HaulerMuster.IdleTarget(State, ZNet.instance.GetTimeSeconds())
                : visitIdle ? SourceIdleTarget(idleGoal, idleGoal, ZNet.instance.GetTimeSeconds(), State.Worker)
                : PostIdleTarget(State, ZNet.instance.GetTimeSeconds());
            // Eases toward the idle target with 0.28 s smoothing and at most 3.5 units/s.
            goal = Vector3.SmoothDamp(transform.position, goal, ref idleVelocity, .28f, 3.5f, Time.fixedDeltaTime);
        }
        goal = movementGraph.Clamp(goal);
        // Keeps the spirit at least 0.38 units above the ground.
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(goal, out float h)) goal.y = Mathf.Max(goal.y, h + .38f);
        if (!movementGraph.Contains(goal)) return;
        FarmSpiritTravel.FaceTarget(character, body, goal, ref yawVelocity, Time.fixedDeltaTime);
        // Body, transform and ZDO are all set, so local physics and the networked record agree.
        body.position = goal;
        transform.position = goal;
        View.GetZDO().SetPosition(goal);
        View.GetZDO().SetRotation(body.rotation);
    }

    internal static Vector3 HomeAnchor(HaulerState state) {
        // Six slots sit 60° apart on a 4.5-unit ring, 1.6 above the anchor: slot 1 sits at (2.25,
        // 1.6, 3.90) from it, and slot 6 repeats slot 0.
        float a = state.Slot * Mathf.PI / 3;
        return state.Anchor + new Vector3(Mathf.Cos(a) * 4.5f, HomeHeight, Mathf.Sin(a) * 4.5f);
    }
    internal static Vector3 PostIdleTarget(HaulerState state, double seconds) {
        Vector3 jitter = FarmSpiritTravel.IdleTarget(Vector3.zero, 30, seconds, state.Worker);
        // Flattened and capped, so the drift stays within 0.6 units sideways, plus a 0.15 bob
        // phased by slot.
        Vector3 flat = Vector3.ClampMagnitude(new Vector3(jitter.x, 0, jitter.z), 1f) * .6f;
        return HomeAnchor(state) + flat + Vector3.up * (.15f * Mathf.Sin((float)seconds * 1.7f + state.Slot));
    }
    internal static bool AtHome(HaulerState state, Vector3 position) => (position - HomeAnchor(state)).sqrMagnitude <= HomeReach * HomeReach;
    internal static void Leg(ZDO body, Vector3 point) {
        // Writes only when the point moved more than 0.01 units (0.0001 squared), sparing needless
        // ZDO updates.
        if (body != null && !((body.GetVec3(LegKey, NoLeg) - point).sqrMagnitude <= .0001f)) body.Set(LegKey, point);
    }
    /// <summary>
    /// Reports the point FixedUpdate would head for, without the inventory hold, graph clamping or
    /// ground lift; false means stay put.
    /// </summary>
    internal static bool Goal(HaulerState state, ZDO homePost, bool settling, out Vector3 destination) {
        destination = default;
        bool disabledPreFerry = state.Living && !state.CurrentAction && !state.Mustering && PostWork.Disabled(homePost);
        if (!disabledPreFerry && HoldMovement(state, false)) return false;
        if (state.Phase == HaulerState.Step.Muster) {
            if (state.MusterUntil != 0) return false;
            destination = HaulerMuster.Anchor(state);
            return true;
        }
        FarmStorageState.Link target = state.Phase == HaulerState.Step.Visit ? state.VisitChest : state.Link;
        if (!disabledPreFerry && (state.Phase == HaulerState.Step.Approach || state.Phase == HaulerState.Step.Visit) && target != null) {
            destination = state.Phase == HaulerState.Step.Visit ? VisitPoint(target)
                : HaulerFuel.Eligible(HaulerFuel.Resolve(target)) ? HaulerFuel.Point(target) : target.Position + Vector3.up * .8f;
            return true;
        }
        if (disabledPreFerry || IdlePhase(state) && (state.Phase != HaulerState.Step.WaitForDestination || state.VisitChest == null)) {
            if (!disabledPreFerry && settling) return false;
            destination = HomeAnchor(state);
            return true;
        }
        return false;
    }
    internal static Vector3 VisitPoint(FarmStorageState.Link link) =>
        (HaulerFuel.Eligible(HaulerFuel.Resolve(link)) ? HaulerFuel.Point(link) : link.Position) + Vector3.up * VisitHeight;
    internal static Vector3 SourceIdleTarget(Vector3 chest, Vector3 anchor, double seconds, Guid worker) {
        Vector3 m = FarmSpiritTravel.IdleTarget(Vector3.zero, 30f, seconds, worker);
        // Drifts around a point 2 above the chest, scaled .35 sideways and .2 vertically, and kept
        // within 30 units of the anchor.
        return Clamp(chest + new Vector3(m.x * .35f, VisitHeight + m.y * .2f, m.z * .35f), anchor);
    }
    internal static Vector3 Curve(Vector3 a, Vector3 b, Vector3 bend, float t) {
        t = Mathf.Clamp01(t);
        // sin(tπ) is zero at both ends, so the bend and the 0.12-unit two-wave bob vanish at the
        // leg's endpoints.
        return Vector3.Lerp(a, b, t) + bend * Mathf.Sin(t * Mathf.PI) + Vector3.up * (.12f * Mathf.Sin(t * Mathf.PI * 4) * Mathf.Sin(t * Mathf.PI));
    }

    internal static Vector3 Clamp(Vector3 point, Vector3 anchor, float radius = 30) => anchor + Vector3.ClampMagnitude(point - anchor, radius);

    internal static bool TerrainTarget(Vector3 target, Vector3 anchor, out Vector3 result) {
        result = Clamp(target, anchor);
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(result, out float h)) {
            result.y = Mathf.Max(result.y, h + .38f);
            // Fails when the ground-lifted point falls outside the range; otherwise the census
            // decides.
            if (!HaulerState.Inside(anchor, result)) return false;
        }
        return FarmCensus.Point(result).IsValid;
    }

    private void OnDestroy() => CancelInvoke();
}
