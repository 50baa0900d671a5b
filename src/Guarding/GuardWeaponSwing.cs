using Fenvelor.Guarding;
using UnityEngine;

namespace Fenvelor.Guarding
{
  // The shapes of a guard's blow and how one is tweened, with no Unity behaviour attached.
  internal static class GuardWeaponSwing
  {
    // Where a guard's stroke lands in an attack period, and for how long afterwards his blade is still
    // committed to it.
    internal const float Contact = 0.22f;
    /// <summary>
    /// Light timing: cock 0.132, strike to 0.22, follow to 0.34, recover to 0.64. Heavy blows last
    /// 0.35 + 0.18 + 0.3 = 0.83.
    /// </summary>
    internal const float HeavyContact = 0.35f;
    internal const float Cock = 0.6f;   // the share of the contact window spent drawing back
    internal const float Follow = 0.12f;
    internal const float HeavyFollow = 0.18f;
    /// <summary>
    /// Recover is also used as a 0.3 distance in the key poses, so changing it moves those too.
    /// </summary>
    internal const float Recover = 0.3f;

    // How near he holds to the foe.
    internal const float MinDistance = 0.6f;
    internal const float MaxDistance = 2f;

    // How far forward of his body a blade goes.
    internal const float MinLunge = 0.15f;
    internal const float MaxLunge = 0.9f;

    // How many degrees the strike may turn him towards the foe.
    internal const float MaxYaw = 60f;
    internal const float MaxPitch = 45f;

    // How much of the blade's length is taken off the distance to the foe when placing the blow.
    internal const float Bite = 0.8f;

    // The tilt of a chopping blade.
    internal const float Slant = -25f;

    internal static bool Heavy(ItemDrop.ItemData.ItemType type)
    {
      // Every type but a one-handed weapon counts as heavy.
      return type != ItemDrop.ItemData.ItemType.OneHandedWeapon;
    }

    internal static float ContactOf(bool heavy) { return heavy ? HeavyContact : Contact; }
    internal static float FollowOf(bool heavy) { return heavy ? HeavyFollow : Follow; }
    internal static float Duration(bool heavy)
    {
      return ContactOf(heavy) + FollowOf(heavy) + Recover;
    }

    // How a blade can come down.
    internal enum Motion
    {
      Chop,     // blade vertical, down and across
      Backhand, // across his plane, then back
      Sweep,    // wide across his plane
      Smash,    // straight down
      Thrust,   // along his plane
      Punch,    // his arm straightening
    }

    // The motions a weapon can make, in the order they cycle.
    static readonly Motion[] Light = { Motion.Chop, Motion.Backhand };
    static readonly Motion[] Wide = { Motion.Sweep, Motion.Smash };
    static readonly Motion[] Sledge = { Motion.Smash };
    static readonly Motion[] Spear = { Motion.Thrust };
    static readonly Motion[] Atgeir = { Motion.Thrust, Motion.Sweep };
    static readonly Motion[] Knife = { Motion.Chop, Motion.Thrust };
    static readonly Motion[] Fist = { Motion.Punch };

    // The motions a weapon worn as a pair cycles through.
    internal static Motion[] PairMotions(Skills.SkillType skill)
    {
      return skill == Skills.SkillType.Knives ? Knife : Light;
    }

    internal static Motion[] Motions(Skills.SkillType skill, bool heavy, GuardWeaponPose.Hold hold)
    {
      // Any other skill has no blade motions and gets null.
      if (skill != Skills.SkillType.Swords && skill != Skills.SkillType.Knives
        && skill != Skills.SkillType.Clubs && skill != Skills.SkillType.Polearms
        && skill != Skills.SkillType.Spears && skill != Skills.SkillType.Axes
        && skill != Skills.SkillType.Unarmed) return null;
      // Any hold but upright punches, whatever the skill.
      if (hold != GuardWeaponPose.Hold.Up) return Fist;
      if (skill == Skills.SkillType.Spears) return Spear;
      if (skill == Skills.SkillType.Polearms) return Atgeir;
      if (skill == Skills.SkillType.Knives) return Knife;
      // Unarmed thrusts like a spear.
      if (skill == Skills.SkillType.Unarmed) return Spear;
      if (skill == Skills.SkillType.Clubs) return heavy ? Sledge : Light;
      return heavy ? Wide : Light;
    }

    // A half turn about the up axis.
    internal static readonly Quaternion HalfRound = new Quaternion(0, 1, 0, 0);

    // Left and right are the same swing turned over.
    internal static Vector3 Mirror(Vector3 point) { return new Vector3(-point.x, point.y, point.z); }
    /// <summary>
    /// Negating y and z reflects the turn across the x = 0 plane, matching the mirrored point.
    /// </summary>
    internal static Quaternion Mirror(Quaternion turn) { return new Quaternion(turn.x, -turn.y, -turn.z, turn.w); }

    // Which side a blow crosses from alternates with the attacks.
    internal static bool LeftTurn(int swings)
    {
      // Odd counts cross from the left.
      return (swings & 1) == 1;
    }

    // Which of the weapon's motions the next of a pair of blades makes: it advances once per change of hand.
    internal static int PairMotion(int swings, int motions)
    {
      // Example with two motions: swings 0 and 1 make the first, 2 and 3 the second, and 4 and 5
      // the first again. No motions gives 0.
      return motions > 0 ? swings / 2 % motions : 0;
    }

    // A turn of degrees about an axis.
    internal static Quaternion Turn(float degrees, Vector3 axis)
    {
      // Expects a unit axis.
      var half = degrees * Mathf.Deg2Rad * 0.5f;
      var sine = Mathf.Sin(half);
      return new Quaternion(axis.x * sine, axis.y * sine, axis.z * sine, Mathf.Cos(half));
    }

    // The frame a strike is drawn back and carried through, turned towards the foe within limits, and how
    // far out in front of him the blow lands.
    internal static Quaternion Frame(Vector3 toward, out float distance)
    {
      distance = 1.1f;
      var flat = Mathf.Sqrt(toward.x * toward.x + toward.z * toward.z);
      var raw = toward.magnitude;
      // A zero or unusable direction leaves the strike unturned at a distance of 1.1.
      if (float.IsNaN(raw) || float.IsInfinity(raw) || raw < 0.001f)
        return new Quaternion(0f, 0f, 0f, 1f);

      distance = Mathf.Clamp(raw, MinDistance, MaxDistance);

      var yaw = Mathf.Clamp(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, -MaxYaw, MaxYaw);
      // The flat length is floored so a foe straight above still yields a pitch. Example: (1, 0,
      // 1) gives yaw 45, pitch 0 and distance 1.41.
      var pitch = Mathf.Clamp(Mathf.Atan2(toward.y, Mathf.Max(flat, 0.001f)) * Mathf.Rad2Deg,
        -MaxPitch, MaxPitch);
      return Turn(yaw, Vector3.up) * Turn(-pitch, Vector3.right);
    }

    // The point and the angle of the weapon at a key: the cocked pose it is drawn back to (0), the
    // struck pose (1), and the follow-through (2).
    static void Key(Motion motion, int key, float length, float distance,
      out Vector3 position, out float angle)
    {
      // Example: distance 1.41 and length 0.8 give reach 1.41 - 0.64 = 0.77 and swell 0.61.
      // Thrusts and punches use swell, the others reach.
      var reach = Mathf.Clamp(distance - Bite * length, MinLunge, MaxLunge);
      var swell = Mathf.Clamp(distance - length, MinLunge, 1.1f);
      switch (motion)
      {
        case Motion.Chop:
          position = key == 1 ? new Vector3(0f, 0.05f, reach)
            : key == 0 ? new Vector3(0f, Recover, -0.05f)
            : new Vector3(0f, -0.2f, reach * 0.85f);
          angle = key == 1 ? 75f : key == 0 ? -40f : 120f;
          return;
        case Motion.Smash:
          position = key == 1 ? new Vector3(0f, 0.1f, reach)
            : key == 0 ? new Vector3(0f, 0.45f, -0.05f)
            : new Vector3(0f, -0.2f, reach);
          angle = key == 1 ? 85f : key == 0 ? -55f : 115f;
          return;
        case Motion.Backhand:
          position = key == 1 ? new Vector3(0f, 0f, reach)
            : key == 0 ? new Vector3(-0.3f, 0f, 0.25f)
            : new Vector3(0.25f, 0f, reach * Bite);
          angle = key == 1 ? 0f : key == 0 ? -75f : 75f;
          return;
        case Motion.Sweep:
          position = key == 1 ? new Vector3(0f, 0f, reach)
            : key == 0 ? new Vector3(Recover, 0f, Recover)
            : new Vector3(-0.3f, 0f, Mathf.Max(Recover, reach * 0.7f));
          angle = key == 1 ? 0f : key == 0 ? 80f : -80f;
          return;
        case Motion.Thrust:
          // The follow-through pushes 0.06 past the struck point; a punch pushes 0.05.
          position = key == 0 ? new Vector3(Recover, 0f, -0.3f)
            : new Vector3(0.08f, 0f, swell + (key == 2 ? 0.06f : 0f));
          angle = 90f;
          return;
        default:
          position = key == 0 ? new Vector3(Recover, 0f, -0.1f)
            : new Vector3(0.05f, 0f, swell + (key == 2 ? 0.05f : 0f));
          angle = 0f;
          return;
      }
    }

    // The turn of the weapon for a motion at a given angle of its swing.
    internal static Quaternion Swung(Motion motion, float angle)
    {
      switch (motion)
      {
        case Motion.Chop:
          // This Slant matches the tilt At gives a chop's position, so the blade and its path lean
          // together.
          return Turn(Slant, Vector3.forward) * Turn(angle, Vector3.right)
            * Turn(-90f, Vector3.up);
        case Motion.Smash:
          return Turn(angle, Vector3.right) * Turn(-90f, Vector3.up);
        case Motion.Backhand:
          return Turn(angle, Vector3.up) * Turn(90f, Vector3.right);
        case Motion.Sweep:
          return Turn(angle, Vector3.up) * Turn(90f, Vector3.right)
            * Turn(180f, Vector3.up);
        case Motion.Thrust:
          return Turn(angle, Vector3.right);
        default:
          return new Quaternion(0f, 0f, 0f, 1f);
      }
    }

    // The point the weapon arm pivots on.
    internal static readonly Vector3 Pivot = new Vector3(0.25f, 1f, 0.1f);

    // A blow's pose at a moment: where the weapon is, how it is turned, how much of the swing's weight is
    // applied, and how far round he has turned.
    internal struct Pose
    {
      internal Vector3 Position;
      internal Quaternion Rotation;
      internal float Weight, Turned;
    }

    // An ease in and out over [0, 1].
    private static float Smooth(float t)
    {
      // Clamping makes each ramp saturate outside its window. Examples: 0.5 gives 0.5, and 0.25
      // gives about 0.156.
      t = Mathf.Clamp01(t);
      return t * t * (3f - 2f * t);
    }

    internal static Pose At(Motion motion, float time, bool heavy, float length, float distance)
    {
      var contact = ContactOf(heavy);
      var cock = contact * Cock;
      var follow = FollowOf(heavy);
      int from, to;
      float along;
      float falling = 1f, turned = 1f;
      // Drawing back holds key 0 while the weight ramps in over the first three quarters and the
      // turn over the last three.
      if (time < cock)
      {
        from = to = 0; along = time / cock;
        falling = Smooth(along / 0.75f);
        turned = Smooth((along - 0.25f) / 0.75f);
        along = 0f;
      }
      else if (time < contact)
      {
        from = 0; to = 1; along = (time - cock) / (contact - cock);
        // Squared, so the blade accelerates into contact.
        along *= along;
      }
      else if (time < contact + follow)
      {
        from = 1; to = 2; along = (time - contact) / follow;
        // Eased out: fast just after contact, slowing into the follow-through.
        along = 1f - (1f - along) * (1f - along);
      }
      else
      {
        // Recovery holds key 2. The turn unwinds over the first 60% and the weight fades from 15%
        // on; past Duration both are zero.
        from = to = 2; along = (time - contact - follow) / Recover;
        turned = 1f - Smooth(along / 0.6f);
        falling = 1f - Smooth((along - 0.15f) / 0.85f);
        along = 0f;
      }
      // Negative time lands in the draw-back branch. NaN fails every comparison and lands in
      // recovery with along zeroed. Either way the pose carries no weight and no turn.
      if (float.IsNaN(time) || time < 0f) falling = turned = 0f;
      Vector3 pa, pb;
      float aa, ab;
      Key(motion, from, length, distance, out pa, out aa);
      Key(motion, to, length, distance, out pb, out ab);

      var position = Vector3.Lerp(pa, pb, along);
      if (motion == Motion.Chop) position = Turn(Slant, Vector3.forward) * position;
      // Every step between key angles is under 180°, so LerpAngle goes the direct way.
      return new Pose
      {
        Position = position,
        Rotation = Swung(motion, Mathf.LerpAngle(aa, ab, along)),
        Weight = falling,
        Turned = turned
      };
    }
  }
}
