using UnityEngine;

namespace Fenvelor.Guarding;

// How each weapon is hefted in the hand: a bow drawn and loosed, a crossbow raised and fired,
// a staff swept up for the cast. Each motion is blended between three keys: the rest, the
// release and the follow-through.
internal static class GuardWeaponAim
{
    /// <summary>
    /// Plain covers a bow, crossbow or staff held some other way. Kinds without any motion get null
    /// from MotionOf.
    /// </summary>
    internal enum Motion
    {
        Bow,
        Crossbow,
        Cast,
        Plain
    }

    // Where in the attack each weapon is loosed, and how long the recovery takes.
    internal const float BowRelease = 0.5f;
    /// <summary>
    /// Also used as the crossbow's follow-through depth in Key.
    /// </summary>
    internal const float CrossbowRelease = 0.35f;
    internal const float StaffRelease = 0.4f;
    internal const float Recover = 0.3f;

    /// <summary>
    /// Nock is also a distance: the bow's sideways offset and the staff's rest height in Key.
    /// Changing the timing therefore moves those poses.
    /// </summary>
    internal const float Nock = 0.12f;
    internal const float DrawnBefore = 0.06f;

    internal const float ArrowShare = 0.55f;
    internal const float PullShare = 0.4f;
    internal const float TipClear = 0.05f;
    internal const float BowMouth = 0.1f;

    internal const float Cocking = 0.5f;

    internal const float CockAngle = 28f;
    internal const float CockDrop = 0.06f;

    // A crossbow and a plain weapon snap back after the release instead of easing out.
    private static bool Kicks(Motion motion)
    {
        return motion == Motion.Crossbow || motion == Motion.Plain;
    }

    // The motion for a weapon kind held in the given way, or null for a kind that has none.
    internal static Motion? MotionOf(GuardArms.Kind kind, GuardWeaponPose.Hold hold)
    {
        switch (kind)
        {
            case GuardArms.Kind.Bow:
                return hold == GuardWeaponPose.Hold.Bow ? Motion.Bow : Motion.Plain;
            case GuardArms.Kind.Crossbow:
                return hold == GuardWeaponPose.Hold.Level ? Motion.Crossbow : Motion.Plain;
            case GuardArms.Kind.Staff:
                return hold == GuardWeaponPose.Hold.Up ? Motion.Cast : Motion.Plain;
            default:
                return null;
        }
    }

    // Where in the attack the strike is loosed.
    internal static float ReleaseOf(GuardArms.Kind kind)
    {
        switch (kind)
        {
            case GuardArms.Kind.Bow:
                return BowRelease;
            case GuardArms.Kind.Crossbow:
                return CrossbowRelease;
            case GuardArms.Kind.Staff:
                return StaffRelease;
            default:
                return 0f;
        }
    }

    // How much of the time before the release the weapon is still being raised.
    internal const float ReloadShare = 0.6f;

    /// <summary>
    /// This is the share of the release time spent raising. A bow released at 0.5 is raised until
    /// 0.22, then blends toward the release key.
    /// </summary>
    internal static float RaisedShare(Motion motion)
    {
        switch (motion)
        {
            case Motion.Cast:
                return ReloadShare;
            case Motion.Bow:
                return 0.44f;
            default:
                return 0.7f;
        }
    }

    // How long after the release the follow-through lasts.
    internal static float FollowOf(Motion motion)
    {
        return motion == Motion.Crossbow ? Recover : 0.2f;
    }

    /// <summary>
    /// Adds 0.08 per look after the first: 3 looks hold 0.16, while 0 or 1 hold nothing.
    /// </summary>
    internal static float HoldOf(int looks)
    {
        return Mathf.Max(0, looks - 1) * 0.08f;
    }

    /// <summary>
    /// A bow with no hold lasts 0.5 + 0.2 + 0 + 0.3 = 1.0. A crossbow lasts 0.35 + 0.3 + 0.3 =
    /// 0.95.
    /// </summary>
    internal static float Duration(Motion motion, float release, float hold)
    {
        return release + FollowOf(motion) + hold + Recover;
    }

    // The three keys: 0 the rest, 1 the release, 2 the follow-through.
    private static void Key(Motion motion, int key, out Vector3 position, out float angle)
    {
        switch (motion)
        {
            case Motion.Bow:
                // The bow's rest and release keys are identical, so it moves only in the
                // follow-through and through the weights.
                position = new Vector3(Nock, 0f, key == 2 ? 0.45f : 0.38f);
                angle = key == 2 ? 14f : 0f;
                return;
            case Motion.Crossbow:
                // The follow-through pulls back from 0.45 to 0.35 and tips by -10°.
                position = new Vector3(0.16f, -0.02f, key == 2 ? CrossbowRelease : 0.45f);
                angle = key == 2 ? -10f : 0f;
                return;
            case Motion.Cast:
                // Down across the body at rest, raised for the cast, swung forward after it.
                position = key == 1 ? new Vector3(0.18f, 0.08f, 0.38f) : key == 0 ? new Vector3(0.2f, Nock, 0f) : new Vector3(0.18f, 0.04f, 0.42f);
                angle = key == 1 ? 62f : key == 0 ? -18f : 70f;
                return;
            default:
                position = new Vector3(0.16f, 0f, key == 2 ? 0.37f : 0.45f);
                angle = key == 2 ? -6f : 0f;
                return;
        }
    }

    // Smoothstep, clamped to 0..1.
    private static float Smooth(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    // A quick rise over the first fifth, then an eased fall back.
    internal static float Kick(float part)
    {
        // Part 0.1 gives 0.75, and 0.2 peaks at 1, then the value eases back to 0 at 1.
        part = Mathf.Clamp01(part);
        if (part < 0.2f)
        {
            var wound = 1f - part / 0.2f;
            return 1f - wound * wound;
        }

        return 1f - Smooth((part - 0.2f) / 0.8f);
    }

    // Blended between the keys over the attack, turned by the key's angle.
    internal static GuardWeaponSwing.Pose At(Motion motion, float time, float release, float hold)
    {
        var raised = release * RaisedShare(motion);
        var follow = FollowOf(motion);
        int from, to;
        float blend = 0f, weight = 1f, turn = 1f;
        // While raising, the pose is pinned to the rest key. Weight fades in over the first 80%
        // and turn over the last 80%.
        if (time < raised)
        {
            (from, to) = (0, 0);
            var raise = raised > 0f ? time / raised : 1f;
            weight = Smooth(raise / 0.8f);
            turn = Smooth((raise - 0.2f) / 0.8f);
        }
        else if (time < release)
        {
            (from, to) = (0, 1);
            blend = (time - raised) / (release - raised);
            // The cast accelerates into the release with t² instead of easing.
            blend = motion == Motion.Cast ? blend * blend : Smooth(blend);
        }
        else if (time < release + follow + hold)
        {
            (from, to) = (1, 2);
            // Follow is always 0.2 or 0.3, so the division is defined. During the hold, blend
            // stays at 1.
            blend = Mathf.Min(1f, (time - release) / follow);
            blend = Kicks(motion) ? Kick(blend) : 1f - (1f - blend) * (1f - blend);
        }
        else
        {
            (from, to) = (Kicks(motion) ? 1 : 2, Kicks(motion) ? 1 : 2);
            var settle = (time - release - follow - hold) / Recover;
            // ReloadShare doubles as a fraction here: the turn is gone 60% into the recovery.
            // Weight fades from 15% onward and reaches 0 at the end.
            turn = 1f - Smooth(settle / ReloadShare);
            weight = 1f - Smooth((settle - 0.15f) / 0.85f);
        }

        // NaN fails every comparison above and lands in the settle branch with NaN weights; this
        // check hides the pose instead.
        if (float.IsNaN(time) || time < 0f)
        {
            weight = turn = 0f;
        }

        Key(motion, from, out var a, out var aAngle);
        Key(motion, to, out var b, out var bAngle);
        return new GuardWeaponSwing.Pose
        {
            Position = a + (b - a) * blend,
            Rotation = GuardWeaponSwing.Turn(aAngle + (bAngle - aAngle) * blend, Vector3.right),
            Weight = weight,
            Turned = turn
        };
    }

    // Where the weapon's mouth sits at the release, for a weapon of the given length.
    internal static Vector3 Mouth(Motion motion, float length)
    {
        Key(motion, 1, out var key, out var angle);
        // A bow's mouth sits a fixed BowMouth ahead, whatever its length. A staff extends upward
        // and other weapons forward, all turned by the release angle.
        var carried = motion == Motion.Cast ? new Vector3(0f, length, 0f) : motion == Motion.Bow ? new Vector3(0f, 0f, BowMouth) : new Vector3(0f, 0f, length);
        return key + GuardWeaponSwing.Turn(angle, Vector3.right) * carried;
    }

    // A bow holds an arrow from the nock until the release.
    internal static bool Nocked(float time)
    {
        return time >= Nock && time < BowRelease;
    }

    internal static float Drawn(float time)
    {
        // Drawn is 0 at the nock (0.12) and full by 0.44, before the bow's release at 0.5.
        return Smooth((time - Nock) / 0.32f);
    }

    internal static float ArrowOf(float height)
    {
        return float.IsNaN(height) || height <= 0f ? 0f : ArrowShare * height;
    }

    // How far the string is pulled back along the shaft, never past the tip's clearance.
    internal static float PullOf(float arrow, float back)
    {
        // The second bound keeps the fully drawn tip at least TipClear ahead. With arrow 1.1 and
        // back 0, the pull is min(0.44, 1.05) = 0.44.
        var pull = Mathf.Min(PullShare * arrow, arrow + back - TipClear);
        return float.IsNaN(pull) || pull < 0f ? 0f : pull;
    }

    internal static float Tail(float arrow, float back, float drawn)
    {
        // With back 0.1 and a full draw, the tail sits at 0.1 - 0.44 = -0.34.
        return back - PullOf(arrow, back) * Mathf.Clamp01(drawn);
    }

    // When the next shot is readied: no earlier than the end of the motion, and otherwise a
    // share of the way between the release and the end of the interval.
    internal static float ReloadAt(Motion motion, float release, float hold, float interval)
    {
        var full = Duration(motion, release, hold);
        var raised = release + (interval - release) * ReloadShare;
        // BowMouth also serves as a time margin here. For a bow with release 0.5, no hold and
        // interval 3: full is 1.0, the share is 2.0 and the cap is 2.4, giving 2.0. Interval 1
        // caps at 0.4, so the result is 1.0. A NaN interval falls back to full.
        return float.IsNaN(raised) ? full : Mathf.Max(full, Mathf.Min(raised, interval - 0.5f - BowMouth));
    }

    internal static float Dip(float part)
    {
        // 0 at both ends and 1 at the middle; Smooth clamps part.
        return Mathf.Sin(Mathf.PI * Smooth(part));
    }
}
