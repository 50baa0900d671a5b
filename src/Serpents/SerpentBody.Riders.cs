using UnityEngine;

namespace Fenvelor.Serpents
{
    // The seat records and the riders' steering requests, kept on the owner.
    internal sealed partial class SerpentBody
    {
        /// <summary>
        /// Writes the seat's rider to the serpent's record. A newly seated rider starts with a
        /// fresh heartbeat; a freed driver seat drops the last steering.
        /// </summary>
        private void SetRider(bool passenger, ZDOID id)
        {
            View.GetZDO().Set(passenger ? PassengerKey : DriverKey, id);
            heartbeat[passenger ? 1 : 0] = Time.unscaledTime;
            if (!passenger && id == ZDOID.None)
            {
                direction = Vector3.zero;
            }
        }

        /// <summary>
        /// A seated rider's request: every one renews that seat's heartbeat; only the driver's
        /// steers. An upward component asks for a leap.
        /// </summary>
        private void Control(long sender, ZDOID id, Vector3 value)
        {
            if (!View.IsOwner() || id == ZDOID.None)
            {
                return;
            }
            bool passenger = Rider(true) == id;
            if (!SeatedActor(sender, id, passenger))
            {
                return;
            }
            heartbeat[passenger ? 1 : 0] = Time.unscaledTime;
            if (passenger || !Finite(value))
            {
                return;
            }
            if (value.y > 0.5f)
            {
                jumpRequested = true;
            }
            value.y = 0f;
            direction = Vector3.ClampMagnitude(value, 1f);
            controlTime = Time.unscaledTime;
        }
    }
}
