/*
 * Drives a builder worker's presentation and its owner-side movement from a durable state record.
 * Every 0.2 seconds of unscaled time, FixedUpdate finds the worker's record and home post ZDOs
 * again and re-reads BuilderState when the record's data revision changes. Then, on the network
 * owner only, Goal picks a target from that state, the flight helper steps toward it, and Lift
 * keeps the point above ground and water. The result is written to the rigidbody, the transform
 * and the ZDO. The static helpers take every input as a parameter, and a repeating Heal call
 * restores health using a timestamp stored in the ZDO.
 */
using System;
using Fenvelor.Farming;
using Fenvelor.Upkeep;
using UnityEngine;

namespace Fenvelor.Building
{
    // Thin presentation component attached to the ordinary Stonelayer worker.
    internal sealed class BuilderSpirit : MonoBehaviour, Interactable
    {
        internal const string TokenKey = "fenvelor.builder.worker.v1";
        internal const string AnchorKey = "fenvelor.builder.anchor.v1";
        /// <summary>
        /// Zero-based slot index in the worker's ZDO; Label shows it plus one.
        /// </summary>
        internal const string SlotKey = "fenvelor.builder.index.v1";
        internal const float Speed = 8f;
        internal const float IdleSpeed = 3.5f;
        /// <summary>
        /// HomeRing is the radius of the circle of idle spots around the anchor, and doubled it is
        /// the at-home distance. Roam caps idle drift from a spot. The clearances are minimum
        /// heights over ground and water, applied by Lift.
        /// </summary>
        internal const float HomeHeight = 1.6f, GroundClearance = 0.5f, WaterClearance = 0.6f, HomeRing = 3.5f, Roam = 1.5f;
        internal ZNetView View;
        internal BuilderState State;
        /// <summary>
        /// Keeps movement state between physics steps; it is told to Hold whenever Goal yields no
        /// target, so the worker stays still.
        /// </summary>
        private readonly UpkeepFlight flight = new UpkeepFlight();
        private ZDO record;
        private ZDO homePost;
        private Character character;
        private Rigidbody body;
        /// <summary>
        /// Unscaled time of the next record refresh, so refreshes run at most every 0.2 s.
        /// </summary>
        private float nextRead;
        private float yawVelocity;
        /// <summary>
        /// Data revision of the record last parsed, so State is re-read only after the record
        /// changes.
        /// </summary>
        private uint readRevision;

        // Personal label shown for the worker. ZDO reads only.
        internal string Label

        {
            get
            {
                // Example: slot 2 gives "Stonelayer 3"; without a valid view the number falls back
                // to 1.
                return
                    "Stonelayer " + ((View != null && View.IsValid()) ? (View.GetZDO().GetInt(SlotKey, 0) + 1) : 1);
            }
        }

        // Friendly status for the designated helper.
        internal string WorkStatus

        {
            get
            {
                // When work is switched off at the post, a worker still in a Build, Fetch, Deliver
                // or Placing phase reports that it is finishing first. Goal applies the same rule.
                if (PostWork.Disabled(homePost))
                    return State?.CurrentAction == true
                        ? "Finishing this job; Work OFF next"
                        : "Work disabled - idle at shrine";
                return State?.Status ?? "Waiting for shrine";
            }
        }

        private void Awake()
        {
            View = GetComponent<ZNetView>(); character = GetComponent<Character>(); body = GetComponent<Rigidbody>();
            // Heal first runs after one second and then every ten seconds, until OnDestroy cancels
            // it.
            InvokeRepeating(nameof(Heal), 1f, 10f);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and any user other than the local player are refused.
            if (hold || user != Player.m_localPlayer) return false;
            BuilderCargoPanel.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
            // Parses the record directly when FixedUpdate has not loaded State yet; a null post is
            // still passed on to the selection handler.
            BuilderState state = State ?? BuilderRecord.Read(BuilderRecord.For(this));
            var post = state == null ? null : BuilderRecord.Post(state);
            return BuilderSelection.Use(post, this, user, item);
        }

        private void Heal()
        {
            // Runs only on the ZDO owner, and only for a living character.
            if (View == null || !View.IsValid() || !View.IsOwner() || ZNet.instance == null || EnvMan.instance == null || character == null
                || character.IsDead()) return;
            // The previous heal time defaults to now, so the first call sees zero elapsed time.
            // The new timestamp is stored before healing, so the next call measures from this one.
            // Example: 100,000,000 ticks converts to 10 seconds.
            long now = BuilderNetwork.Now; ZDO z = View.GetZDO(); long stored = z.GetLong("fenvelor.spirit.healedAt", now);
            z.Set("fenvelor.spirit.healedAt", now);
            float add = FarmSpirit.HealingAmount(character.GetHealth(), character.GetMaxHealth(), (now - stored) / (double)TimeSpan.TicksPerSecond,
                EnvMan.instance.m_dayLengthSec);
            if (add > 0f) character.Heal(add, false);
        }

        private void FixedUpdate()
        {
            if (View == null || !View.IsValid() || character == null || character.IsDead() || ZNet.instance == null) return;
            if (Time.unscaledTime >= nextRead)
            {
                nextRead = Time.unscaledTime + .2f;
                // The cached record is dropped when it is invalid or the ZDO manager now holds a
                // different object for its id. State is cleared so it is read again from the new
                // record.
                if (record == null || !record.IsValid() || ZDOMan.instance.GetZDO(record.m_uid) != record)
                {
                    record = BuilderRecord.For(this); State = null;
                }
                if (record != null)
                {
                    if (State == null || record.DataRevision != readRevision)
                    {
                        State = BuilderRecord.Read(record); readRevision = record.DataRevision;
                    }
                }
                // The home post is resolved from State, so it stays null until a state has been
                // read.
                if (homePost == null || !homePost.IsValid() || ZDOMan.instance.GetZDO(homePost.m_uid) != homePost)
                    homePost = State == null ? null : BuilderRecord.Post(State);
            }
            // Only the owner moves the worker; other clients just keep State and homePost current
            // for Label, WorkStatus and UseItem.
            if (State == null || !View.IsOwner() || body == null) return;
            bool settling = IdleGrace.Settling(View.GetZDO().m_uid, OnJob(State));
            // Inventory suspends only actual walking; held and settling helpers stay exactly still.
            if (!Goal(State, homePost, ZNet.instance.GetTimeSeconds(),
                    FarmWorkerInventory.IsOpen(record, BuilderNetwork.Now), settling, AtHome(transform.position, State.Anchor), out var goal,
                    out bool flying, out float radius))
            {
                flight.Hold(); return;
            }
            // Flying job trips multiply the base speed of 8 by the post attachment factor; idle
            // wandering uses 3.5.
            float speed = flying ? Speed * BuilderAttachment.Speed(homePost) : IdleSpeed;
            Vector3 next = Lift(flight.Step(transform.position, goal, speed, Time.fixedDeltaTime, flying, State.Anchor));
            // A stepped point that fails the census check is discarded, leaving body, transform
            // and ZDO at their old position for this step.
            var census = FarmCensus.Point(next); if (!census.IsValid) return;
            // Faces the job or delivery goal while flying, and otherwise the next step along the
            // idle path.
            FarmSpiritTravel.FaceTarget(character, body, flying ? goal : next, ref yawVelocity, Time.fixedDeltaTime);
            body.position = next; transform.position = next; View.GetZDO().SetPosition(next); View.GetZDO().SetRotation(body.rotation);
        }

        internal static Vector3 Lift(Vector3 point)
        {
            // Example: with ground at 10 and point.y at 9.8, the result is 10.5; the water line
            // plus 0.6 is then applied as a second floor.
            if (ZoneSystem.instance &&
                ZoneSystem.instance.GetGroundHeight(point, out float ground)) point.y = Mathf.Max(point.y, ground + GroundClearance);
            point.y = Mathf.Max(point.y, UpkeepFlight.WaterLine + WaterClearance);
            return point;
        }

        /// <summary>
        /// True when a transaction is pending, a job is being worked, or a delivery has a chest or
        /// link target. Note that &amp;&amp; binds tighter than ||.
        /// </summary>
        internal static bool OnJob(BuilderState state) =>
            state.Pending || state.Current != null && state.Working || state.Phase == BuilderState.Step.Deliver &&
            (state.PendingChest ?? state.DeliverLink) != null;

        /// <summary>
        /// Search, or Idle with a travel deadline set, counts as holding: Goal then returns no
        /// target and the worker stands still.
        /// </summary>
        internal static bool Holding(BuilderState state) =>
            state.Phase == BuilderState.Step.Search || state.Phase == BuilderState.Step.Idle && state.TravelUntil > 0;

        internal static bool AtHome(Vector3 at, Vector3 anchor)
        {
            Vector3 offset = at - anchor; offset.y = 0;
            // Compares the squared horizontal distance with (2 × 3.5)², so the worker counts as
            // home within 7 units, ignoring height.
            return offset.sqrMagnitude <= (HomeRing * 2f) * (HomeRing * 2f);
        }

        internal static bool Goal(BuilderState state, ZDO homePost, double seconds, bool inventoryOpen, bool settling, bool home, out Vector3 target, out bool flying, out float radius)
        {
            target = Vector3.zero; flying = false;
            // Allowed distance from the anchor: the post radius plus 20, or 120 when there is no
            // post.
            radius = (homePost == null ? 100f : BuilderPost.Radius(homePost)) + 20f;
            // Disable applies only to a living worker outside an action phase, so a job in
            // progress finishes before work-off takes effect.
            bool disable = state.Living && !state.CurrentAction && PostWork.Disabled(homePost);
            // Unless work is disabled, a pending transaction, an open inventory or a holding phase
            // freezes the worker.
            if (!disable && (state.Pending || inventoryOpen) || !disable && Holding(state)) return false;
            if (!disable && state.Current != null && state.Working) { target = state.Current.Spot; flying = true; }
            else if (!disable && state.Phase == BuilderState.Step.Deliver && (state.PendingChest ?? state.DeliverLink) != null)
            { target = state.DeliverSpot; flying = true; }
            else if (!disable && settling || home && FarmSpiritTravel.IdleResting(seconds, state.Worker)) return false;
            else target = PostIdleTarget(state, seconds);
            // Every chosen target, job targets included, is clamped to the allowed radius around
            // the anchor.
            target = Clamp(target, state.Anchor, radius);
            return true;
        }

        internal static Vector3 Clamp(Vector3 point, Vector3 anchor, float radius)
        {
            // Keep the original height; only the horizontal offset is clamped.
            Vector3 planar = new Vector3(point.x - anchor.x, 0, point.z - anchor.z);
            // Example: anchor at the origin, point (30, 5, 40), radius 25. The planar length is
            // 50, so the point is scaled to (15, 5, 20).
            if (planar.sqrMagnitude <= radius * radius) return point;
            planar = planar.normalized * radius; return new Vector3(anchor.x + planar.x, point.y, anchor.z + planar.z);
        }

        /// <summary>
        /// The four slots sit at 45°, 135°, 225° and 315° on a ring of radius 3.5, 1.6 above the
        /// anchor. Slot 0 is about (2.47, 1.6, 2.47) from the anchor, and higher slots repeat these
        /// angles.
        /// </summary>
        internal static Vector3 HomeSpot(Vector3 anchor, int slot) =>
            anchor + new Vector3(
                Mathf.Cos(slot * Mathf.PI / 2f + Mathf.PI / 4f) * HomeRing, HomeHeight,
                Mathf.Sin(slot * Mathf.PI / 2f + Mathf.PI / 4f) * HomeRing);

        internal static Vector3 PostIdleTarget(BuilderState state, double seconds)
        {
            // The idle target is sampled around the origin only for its horizontal direction. That
            // offset is capped to length 1 and scaled by Roam, so drift never exceeds 1.5 units.
            Vector3 spread = FarmSpiritTravel.IdleTarget(Vector3.zero, 30f, seconds, state.Worker);
            Vector3 drift = Vector3.ClampMagnitude(new Vector3(spread.x, 0, spread.z), 1f) * Roam;
            // Adds a vertical bob of up to 0.15 whose phase is offset by slot, so neighbouring
            // workers do not move in step.
            return HomeSpot(state.Anchor, state.Slot) + drift +
                   Vector3.up * (.15f * Mathf.Sin((float)seconds * 1.7f + state.Slot));
        }

        private void OnDestroy() => CancelInvoke();
    }
}
