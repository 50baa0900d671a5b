/*
 * Moves a fishing worker's body toward its current job. Every client checks the worker's shared
 * record every 0.2 s, reads it again when its data revision changes, and resolves its shrine; only
 * the owner of the network view moves the body. Goal picks the target: above the current catch
 * while working, above the delivery chest while delivering, otherwise an idle drift around the
 * worker's home spot on a ring around the shrine. It returns false to hold still. FixedUpdate
 * smooths toward the target, keeps it inside the area and above ground and water, and writes
 * position and rotation to body, transform and record together. Interaction opens the cargo panel,
 * wand use hands off to FishingSelection, and a repeating timer heals the owner's copy.
 */
using Jotunn.Managers;
using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.General;

namespace Fenvelor.Fishing
{
    // The world body of a fishing worker.
    internal sealed class FishingSpirit : MonoBehaviour, Interactable
    {
        internal const string TokenKey = "fenvelor.fishing.worker.v1";
        internal const string AnchorKey = "fenvelor.fishing.anchor.v1";
        /// <summary>
        /// Label adds one, so stored slot 0 shows as "Netcaster 1".
        /// </summary>
        internal const string SlotKey = "fenvelor.fishing.index.v1";
        /// <summary>
        /// Maximum SmoothDamp speed toward a work target; IdleSpeed is used otherwise.
        /// </summary>
        internal const float Speed = 8f;
        internal const float IdleSpeed = 3.5f;
        /// <summary>
        /// Height of the home spots above the anchor.
        /// </summary>
        internal const float HomeHeight = 1.6f;
        // Keep the body above terrain and at/above water.
        internal const float GroundClearance = 0.5f;
        internal const float WaterClearance = 0.6f;
        // Radius of the ring of home spots around the shrine.
        internal const float HomeRing = 3.5f;
        // Idle drift stays this close to the assigned spot.
        internal const float Roam = 1.5f;

        internal ZNetView View;
        internal FishingState State;
        private ZDO record, homePost;
        private Character character;
        private Rigidbody body;
        /// <summary>
        /// nextRead is the time of the next record check; yawVelocity is the smoothing state for
        /// FaceTarget.
        /// </summary>
        private float nextRead, yawVelocity;
        /// <summary>
        /// SmoothDamp velocity, zeroed when there is no goal so the next move starts from rest.
        /// </summary>
        private Vector3 velocity;
        /// <summary>
        /// Data revision of the record when State was last read.
        /// </summary>
        private uint readRevision;

        internal string Label
        {
            get { return "Netcaster " + ((View && View.IsValid() ? View.GetZDO().GetInt(SlotKey, 0) : 0) + 1); }
        }

        internal string WorkStatus
        {
            get
            {
                // Work OFF idles the worker; the status names why it is not casting.
                if (PostWork.Disabled(homePost))
                    return State?.CurrentAction == true ? "Finishing this cast; Work OFF next" : "Work disabled - idle at shrine";
                return State?.Status ?? "Waiting for shrine";
            }
        }

        private void Awake()
        {
            // Heal first runs after 1 s and then every 10 s.
            View = GetComponent<ZNetView>(); character = GetComponent<Character>(); body = GetComponent<Rigidbody>(); InvokeRepeating(nameof(Heal), 1f, 10f);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer) return false;
            FishingCargoPanel.Open(this); return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
            // Falls back to reading the record when FixedUpdate has not loaded State yet. A null
            // shrine makes Use tell the player to walk nearer.
            FishingState current = State ?? FishingRecord.Read(FishingRecord.For(this));
            return FishingSelection.Use(current == null ? null : FishingRecord.Post(current), this, user, item);
        }

        // Owner-side healing for the time elapsed since the last tick.
        private void Heal()
        {
            if (!View || !View.IsValid() || !View.IsOwner() || !ZNet.instance || !EnvMan.instance || !character || character.IsDead()) return;
            long now = FishingNetwork.Now; ZDO body = View.GetZDO();
            // With no stored time, last equals now, so the first tick heals nothing and only
            // records the time.
            long last = body.GetLong("fenvelor.spirit.healedAt", now); body.Set("fenvelor.spirit.healedAt", now);
            float amount = FarmSpirit.HealingAmount(character.GetHealth(), character.GetMaxHealth(), (now - last) / 1e7, EnvMan.instance.m_dayLengthSec);
            if (amount > 0f) character.Heal(amount, false);
        }

        private void FixedUpdate()
        {
            if (!View || !View.IsValid() || !character || character.IsDead() || !ZNet.instance) return;
            if (Time.unscaledTime >= nextRead)
            {
                nextRead = Time.unscaledTime + 0.2f;
                // The record is fetched again if it was destroyed or ZDOMan now holds another
                // object under the same id; State is dropped to force a fresh read.
                if (record == null || !record.IsValid() || ZDOMan.instance.GetZDO(record.m_uid) != record)
                {
                    record = FishingRecord.For(this); State = null;
                }
                // Everyone reads the shared record; only the owner moves the body.
                if (record != null)
                {
                    if (State == null || record.DataRevision != readRevision)
                    {
                        State = FishingRecord.Read(record); readRevision = record.DataRevision;
                    }
                }
                if (homePost == null || !homePost.IsValid() || ZDOMan.instance.GetZDO(homePost.m_uid) != homePost) homePost = State == null ? null : FishingRecord.Post(State);
            }
            // Non-owners stop here after refreshing State.
            if (State == null || !View.IsOwner() || !body) return;
            bool settling = IdleGrace.Settling(View.GetZDO().m_uid, OnJob(State));
            if (!Goal(State, homePost, ZNet.instance.GetTimeSeconds(),
                         FarmWorkerInventory.IsOpen(record,
                             FishingNetwork.Now), settling, out Vector3 target, out bool flying,
                     out float radius))
            {
                velocity = Vector3.zero;
                return;
            }
            // The point is smoothed over 0.28 s, clamped to the area, then lifted, so the height
            // rules win over the clamp.
            Vector3 point = Lift(Clamp(Vector3.SmoothDamp(transform.position, target, ref velocity, 0.28f, flying ? Speed : IdleSpeed, Time.fixedDeltaTime), State.Anchor, radius));
            // The frame is skipped when the point is not valid for the census.
            if (!FarmCensus.Point(point).IsValid) return;
            FarmSpiritTravel.FaceTarget(character, body, flying ? target : point, ref yawVelocity, Time.fixedDeltaTime);
            // One atomic motion/facing update.
            body.position = point; transform.position = point; View.GetZDO().SetPosition(point); View.GetZDO().SetRotation(body.rotation);
        }

        // Keeps a point above the ground and the water surface.
        internal static Vector3 Lift(Vector3 point)
        {
            // Example: ground at 28 and water at 30 give a minimum y of 28.5 here and then 30.6
            // below.
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(point, out float ground)) point.y = Mathf.Max(point.y, ground + GroundClearance);
            // Without a zone system, the water level falls back to 30.
            float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            point.y = Mathf.Max(point.y, water + WaterClearance);
            return point;
        }

        internal static bool OnJob(FishingState state)
        {
            // Pending work, or an active current catch, counts as on the job.
            if (state.Pending || state.Current != null && state.Working) return true;
            if (state.Phase == FishingState.Step.Deliver) return (state.PendingChest ?? state.DeliverLink) != null;
            return false;
        }
        /// <summary>
        /// Search, or Idle with a travel time set, holds the body in place.
        /// </summary>
        internal static bool Holding(FishingState state) { return state.Phase == FishingState.Step.Search || state.Phase == FishingState.Step.Idle && state.TravelUntil > 0L; }
        /// <summary>
        /// The radius is the shrine radius plus 20, or 120 without a shrine. Work disabled applies
        /// only to living workers not mid-action; it skips every work branch and goes to the idle
        /// target.
        /// </summary>
        internal static bool Goal(FishingState state, ZDO homePost, double seconds, bool inventoryOpen, bool settling, out Vector3 target, out bool flying, out float radius)
        { target = Vector3.zero; flying = false; radius = (homePost != null ? FishingPost.Radius(homePost) : 100f) + 20f;
          bool disabled = state.Living && !state.CurrentAction && PostWork.Disabled(homePost);
          if (!disabled && (state.Pending || inventoryOpen)) return false;
          if (!disabled && Holding(state)) return false;
          FarmStorageState.Link source = state.PendingChest ?? state.DeliverLink;
          if (!disabled && state.Current != null && state.Working) { target = FishingWork.Hover(state.Current); flying = true; }
          else if (!disabled && state.Phase == FishingState.Step.Deliver && source != null) { target = source.Position + Vector3.up * 0.8f; flying = true; }
          else { if (!disabled && settling || FarmSpiritTravel.IdleResting(seconds, state.Worker)) return false; target = PostIdleTarget(state, seconds); }
          target = Clamp(target, state.Anchor, radius); return true; }

        // Pulls points that run past the area back to its edge.
        internal static Vector3 Clamp(Vector3 point, Vector3 anchor, float radius)
        { Vector3 offset = new Vector3(point.x - anchor.x, 0f, point.z - anchor.z); if (offset.sqrMagnitude <= radius * radius) return point; offset = offset.normalized * radius; return new Vector3(anchor.x + offset.x, point.y, anchor.z + offset.z); }

        // Moves toward the desired spot, clamped to the fishing area.
        internal static Vector3 Step(Vector3 from, Vector3 target, Vector3 anchor, float radius, bool flying, float elapsed)
        { return Clamp(Vector3.MoveTowards(from, target, (flying ? Speed : IdleSpeed) * Mathf.Clamp(elapsed, 0f, 1f)), anchor, radius); }
        // Netcasters stand around the shrine instead of stacking in its middle:
        // one spot per slot, a quarter turn apart.
        internal static Vector3 HomeSpot(Vector3 anchor, int slot)
        {
            // A quarter turn per slot, starting at 45 degrees. Slot 0 sits about 2.47 units out on
            // both x and z, 1.6 up; slot 4 wraps back to slot 0's spot.
            float angle = slot * 1.5707964f + 0.7853982f;
            return anchor + new Vector3(Mathf.Cos(angle) * HomeRing, HomeHeight, Mathf.Sin(angle) * HomeRing);
        }
        // Idle drift around the home spot, with a gentle bob.
        internal static Vector3 PostIdleTarget(FishingState state, double seconds)
        { Vector3 offset = FarmSpiritTravel.IdleTarget(Vector3.zero, 30f, seconds, state.Worker); Vector3 roam = Vector3.ClampMagnitude(new Vector3(offset.x, 0f, offset.z), 1f) * Roam; return HomeSpot(state.Anchor, state.Slot) + roam + Vector3.up * (0.15f * Mathf.Sin((float)seconds * 1.7f + state.Slot)); }
        /// <summary>
        /// Stops the repeating Heal.
        /// </summary>
        private void OnDestroy() { CancelInvoke(); }
    }
}
