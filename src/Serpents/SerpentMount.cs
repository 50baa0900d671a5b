using UnityEngine;

namespace Fenvelor.Serpents;

// The rideable interface mounts the serpent as a doodad. The rider's keys become steering
// requests sent to the serpent body; the mouse only moves the camera.
internal sealed class SerpentMount : MonoBehaviour, IDoodadController
{
    internal SerpentBody Body;
    internal bool Passenger;

    internal const float TurnAngle = 60f;
    internal const float CreepThrottle = 0.3f;
    internal const float TurnOnlyThrottle = 0.02f;

    float lastControl = -10f;
    float attachedAt;
    Vector3 controls;
    bool jumpPending;
    readonly Collider[] dismountHits = new Collider[24];

    internal void RequestJump()
    {
        // Passenger leaps are ignored, matching the passenger's empty steering.
        if (!Passenger) jumpPending = true;
    }

    internal void Attach(Player player)
    {
        attachedAt = Time.unscaledTime;
        player.StartDoodadControl(this);
        // Rider and passenger sit on opposite sides of the seat transform.
        player.AttachStart(transform, Body.gameObject, false, false, false, "attach_chair",
            new Vector3(Passenger ? -2.85f : 2.85f, 0.7f, 0f));
        // An empty request right away claims the seat before any input.
        Body.SendControl(Passenger, Vector3.zero);
        if (!Passenger)
        {
            player.Message(MessageHud.MessageType.Center,
                "W swims, A/D steer, S stops, Space leaps, E dismounts. The mouse only looks.");
        }
    }

    public void OnUseStop(Player player)
    {
        // Release the seat on the body first, then reset local steering so no stale request is
        // sent.
        if (Body) Body.Leave(player);
        controls = Vector3.zero;
        if (player)
        {
            // The detach offset must be set before detaching, since AttachStop reads it when
            // moving the player off.
            SafeDismount(player);
            DetachAttachment(player);
        }
    }

    /// <summary>
    /// Releases the seat attachment. A fully valid player uses vanilla's AttachStop; otherwise
    /// the attachment state is cleared by hand, without touching the animator or the view.
    /// </summary>
    internal static void DetachAttachment(Player player)
    {
        if (!player) return;
        // AttachStop needs the body, animator and a valid network view; without them only the
        // attachment fields are reset.
        if (player.m_body && player.m_zanim && player.m_nview && player.m_nview.IsValid())
        {
            player.AttachStop();
            return;
        }
        if (player.m_attachColliders != null && player.m_collider)
        {
            foreach (var c in player.m_attachColliders)
            {
                // Re-enable the collisions that attaching turned off, or the player would pass
                // through the serpent.
                if (c) Physics.IgnoreCollision(player.m_collider, c, false);
            }
        }
        player.m_attachColliders = null;
        if (player.m_body) player.m_body.useGravity = true;
        player.m_attached = false;
        player.m_attachPoint = null;
        player.m_attachPointCamera = null;
    }

    // Picks the detach offset: eight directions around the seat on two rings, taking the first
    // spot where a standing capsule hits nothing but the serpent or the player.
    void SafeDismount(Player player)
    {
        // Only pick an offset while still attached to this seat; otherwise the detach offset
        // belongs to another attachment.
        if (!Body || !ReferenceEquals(player.GetAttachPoint(), transform)) return;
        int dismountMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle", "character");
        for (int tries = 0; tries < 2; tries++)
        {
            for (int a = 0; a < 8; a++)
            {
                var angle = a * Mathf.PI / 4f;
                // Rings at 2.5 and 4 units from the seat, lifted 0.7 so the capsule starts above
                // the seat height.
                var offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (2.5f + tries * 1.5f) +
                    Vector3.up * 0.7f;
                var point = transform.TransformPoint(offset);
                var count = Physics.OverlapCapsuleNonAlloc(point + Vector3.up * 0.4f,
                    point + Vector3.up * 1.4f, 0.35f, dismountHits, dismountMask,
                    QueryTriggerInteraction.Ignore);
                // A full buffer may have dropped colliders, so a spot that filled every slot
                // counts as blocked.
                var free = count < dismountHits.Length;
                for (int i = 0; i < count && free; i++)
                {
                    if (dismountHits[i] &&
                        !dismountHits[i].transform.IsChildOf(Body.transform) &&
                        !dismountHits[i].transform.IsChildOf(player.transform)) free = false;
                }
                if (!free) continue;
                player.m_detachOffset = offset;
                return;
            }
        }
        // Nothing clear nearby: drop from just above the seat.
        player.m_detachOffset = Vector3.up * 2f;
    }

    /// <summary>
    /// Called on the rider's machine. It records local input as a steering request and sends it
    /// to the body at most every 100ms, or at once for a leap.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        // The passenger has no controls.
        controls = Passenger ? Vector3.zero : Steer((Body ? Body.transform : transform).forward,
            moveDir.x, moveDir.z);
        // A pending leap is sent once, as an upward component on the steering request.
        bool jump = jumpPending;
        jumpPending = false;
        // Input arrives every frame, so sends are throttled to 100ms unless a leap must go out
        // now.
        if (jump || Time.unscaledTime - lastControl >= 0.1f)
        {
            lastControl = Time.unscaledTime;
            Body.SendControl(Passenger, jump ? controls + Vector3.up : controls);
        }
    }

    // Turns the body's heading plus the turn and throttle axes into a steering vector. A
    // non-finite or degenerate heading yields no steering rather than NaN.
    internal static Vector3 Steer(Vector3 heading, float turn, float throttle)
    {
        heading.y = 0f;
        if (!SerpentBody.Finite(heading) || heading.sqrMagnitude < 0.001f ||
            float.IsNaN(turn) || float.IsNaN(throttle)) return Vector3.zero;
        heading.Normalize();
        turn = Mathf.Clamp(turn, -1f, 1f);
        throttle = Mathf.Clamp(throttle, -1f, 1f);
        bool turnOnly = Mathf.Abs(turn) >= 0.1f;
        // Full throttle at 0.5 or more. A half-held key creeps only while turning; reverse past
        // -0.5 turns almost in place, or stops when not turning.
        float magnitude = throttle >= 0.5f ? 1f
            : (throttle <= -0.5f ? (turnOnly ? TurnOnlyThrottle : 0f) : (turnOnly ? CreepThrottle : 0f));
        if (magnitude <= 0f) return Vector3.zero;
        // For example, turn 0.5 swings the heading 30 degrees; under 0.1 counts as no turn.
        var yaw = Quaternion.AngleAxis(turnOnly ? turn * TurnAngle : 0f, Vector3.up);
        return yaw * heading * magnitude;
    }

    // Keeps the local rider on the seat the serpent body is carrying.
    internal static void FollowSeat()
    {
        var p = Player.m_localPlayer;
        if (!p || !p.IsAttached() || p.GetDoodadController() is not SerpentMount mount ||
            !mount.IsValid() || !ReferenceEquals(p.GetAttachPoint(), mount.transform)) return;
        // Only the position is copied; rotation stays with the player's own view.
        p.transform.position = mount.transform.position;
    }

    void Update()
    {
        var player = Player.m_localPlayer;
        if (!player || player.GetDoodadController() != this) return;
        // For 3 seconds after attaching the body may not yet report this player as rider, so the
        // rider check waits.
        if (!IsValid() || player.IsDead() || (Time.unscaledTime - attachedAt > 3f &&
            Body.Rider(Passenger) != player.GetZDOID()))
        {
            player.StopDoodadControl();
            DetachAttachment(player);
            return;
        }
        // Idle heartbeat when nothing was sent for 0.4s.
        if (Time.unscaledTime - lastControl >= 0.4f)
        {
            lastControl = Time.unscaledTime;
            Body.SendControl(Passenger, Vector3.zero);
        }
    }

    public Component GetControlledComponent() { return Body; }
    public Vector3 GetPosition() { return transform.position; }

    public bool IsValid()
    {
        return this && Body && Body.View && Body.View.IsValid() && Body.Character &&
            !Body.Character.IsDead();
    }
}
