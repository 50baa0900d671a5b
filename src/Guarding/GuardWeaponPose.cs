using System.Collections.Generic;
using Fenvelor.Guarding;
using UnityEngine;

namespace Fenvelor.Guarding
{
  // The placement maths for the guard's carried weapon, kept free of Unity's parenting and renderers.
  internal static class GuardWeaponPose
  {
    // The largest the carried weapon is ever drawn.
    internal const float MaxScale = 0.7f;

    // The range the weapon must fill, measured along the axis it stands on.
    internal const float Floor = 0.25f;
    internal const float Ceiling = 1.45f;
    internal const float TallFloor = 0.15f;   // a weapon carried upright starts lower
    internal const float TallCeiling = 1.85f; // and reaches higher
    internal const float LevelLength = 0.9f;  // the useful reach of a weapon carried flat across the body
    internal const float Clear = 0.1f;    // how far the weapon may reach past the back
    internal const float Out = 0.12f;     // the weapon's default offset off the back

    // How elongated the weapon's own silhouette is.
    internal const float Slender = 1.5f;
    internal const float Dominant = 1.2f;

    // Where along the gripped part of a weapon the hand sits, as a fraction of the part's own length.
    internal const float GripAt = 0.15f;

    // How much wider than thick a part must be to count as flat.
    internal const float Flat = 1.5f;

    private const float Half = 0.70710677f; // sqrt(1/2)

    /// <summary>
    /// Lengths are in carrier space: each local extent is scaled by how far ToHand stretches that
    /// axis. Ties pick x over y over z, and middleAxis is the longer of the other two.
    /// </summary>
    private static void Measure(Part part, out int axis, out int middleAxis, out Vector3 lengths)
    {
      var dims = part.Max - part.Min;
      lengths = new Vector3(dims.x * Side(part, 0).magnitude,
                            dims.y * Side(part, 1).magnitude,
                            dims.z * Side(part, 2).magnitude);
      axis = lengths.x >= lengths.y && lengths.x >= lengths.z ? 0 :
             lengths.y >= lengths.z ? 1 : 2;
      var b = (axis + 1) % 3; var c = (axis + 2) % 3;
      middleAxis = lengths[b] >= lengths[c] ? b : c;
    }

    // The end a part's point runs towards: a sword's pommel to its tip, but an axe's head to its grip.
    private static Vector3 TipOf(Skills.SkillType skill, Part part, int axis)
    {
      var tip = Side(part, axis).normalized;
      // Pointing the axis forward (positive z) first makes the result independent of which way the
      // part's axis runs; axes then take the opposite end.
      if (tip.z < 0f) tip = -tip;
      return skill == Skills.SkillType.Axes ? -tip : tip;
    }

    // The local point the guard holds, along the weapon's own long axis: the grip rather than the prefab's
    // centre, so that the weapon hangs from it instead of floating above.
    internal static Vector3 Grip(Skills.SkillType skill, Part part)
    {
      Measure(part, out var axis, out var _, out var _);
      var local = (part.Min + part.Max) * 0.5f;
      // Across the long axis, a box that straddles the part's origin is held at the origin rather
      // than its centre. For example, x from -0.1 to 0.3 gives 0, not 0.1.
      for (var i = 0; i < 3; i++)
        if (i != axis && part.Min[i] <= 0f && part.Max[i] >= 0f) local[i] = 0f;

      // The gripped end is the one away from the tip.
      var handleUp = Vector3.Dot(Side(part, axis), TipOf(skill, part, axis)) > 0f;
      // Example: an axis from -0.2 to 1.0 with the tip towards Max puts the grip at -0.2 + 1.2 *
      // 0.15 = -0.02.
      var from = handleUp ? part.Min[axis] : part.Max[axis];
      var to = handleUp ? part.Max[axis] : part.Min[axis];
      local[axis] = from + (to - from) * GripAt;
      return part.ToHand.MultiplyPoint3x4(local);
    }

    // A crossbow or a weapon that is not slender is carried level; a bow along the back; anything else upright.
    internal static Hold HoldOf(Skills.SkillType skill, bool slender)
    {
      // The crossbow test comes first, so a crossbow is level even when slender.
      if (skill == Skills.SkillType.Crossbows || !slender) return Hold.Level;
      return skill != Skills.SkillType.Bows ? Hold.Up : Hold.Bow;
    }

    // The final turn for a hold, composed after the part's own.
    internal static Quaternion Turn(Hold hold)
    {
      switch (hold)
      {
        case Hold.Bow:
          // Unit quaternions: a 120° turn about (-1,-1,-1) that cycles the axes, then -90° and
          // +90° about x.
          return new Quaternion(-0.5f, -0.5f, -0.5f, 0.5f);
        case Hold.Up:
          return new Quaternion(-Half, 0f, 0f, Half);
        case Hold.Down:
          return new Quaternion(Half, 0f, 0f, Half);
        default:
          return new Quaternion(0f, 0f, 0f, 1f);
      }
    }

    // The shortest turn taking one direction onto another.
    internal static Quaternion Between(Vector3 from, Vector3 to)
    {
      var dot = Vector3.Dot(from, to);
      // Assumes unit vectors. Near-opposite directions have no single shortest turn, so a half
      // turn about some perpendicular axis is used. Crossing with up when from lies close to x
      // keeps that axis from vanishing.
      if (dot < -0.9999f)
      {
        var axis = (Mathf.Abs(from.x) < 0.9f ? Vector3.Cross(from, Vector3.right)
                  : Vector3.Cross(from, Vector3.up)).normalized;
        return new Quaternion(axis.x, axis.y, axis.z, 0f);
      }
      // Normalising (cross, 1 + dot) gives the turn directly. Example: from x to z, cross =
      // (0,-1,0) and s = 1, giving (0,-0.707,0,0.707), a -90° turn about y.
      var c = Vector3.Cross(from, to);
      var s = 1f + dot;
      var n = Mathf.Sqrt(c.sqrMagnitude + s * s);
      return new Quaternion(c.x / n, c.y / n, c.z / n, s / n);
    }

    /// <summary>
    /// The result keeps ToHand's scale on that axis, which the length measurements rely on;
    /// normalise it for a bare direction.
    /// </summary>
    private static Vector3 Side(Part part, int axis)
    {
      var direction = Vector3.zero;
      direction[axis] = 1f;
      return part.ToHand.MultiplyVector(direction);
    }

    // One weapon's layout, including a pair worn crossed behind the shoulder.
    internal struct Fit
    {
      internal Hold Hold;
      internal Quaternion Rotation;
      internal Vector3 Offset;
      internal Vector3 Low, High;
      internal float Scale;
      internal float Length;
      internal bool Pair;
    }

    // How a weapon is carried: level across the body, tilted down, upright past one shoulder, or as a bow.
    internal enum Hold
    {
      Level,
      Down,
      Up,
      Bow // along the back, for a bow
    }

    // One part of the carried weapon, with the matrix taking it into the carrier's own space.
    internal struct Part
    {
      internal Vector3 Min, Max;
      internal Matrix4x4 ToHand;
    }

    internal static Fit Solve(Skills.SkillType skill, IList<Part> parts, float anchorHeight)
    {
      return Fitted(skill, parts, anchorHeight, false);
    }

    // The same, with an upright flat weapon also turned about the spine to lie along its broad face.
    internal static Fit SolveHalf(Skills.SkillType skill, IList<Part> parts, float anchorHeight)
    {
      return Fitted(skill, parts, anchorHeight, true);
    }

    private static Fit Fitted(Skills.SkillType skill, IList<Part> parts, float anchorHeight, bool half)
    {
      var fit = new Fit
      {
        Hold = Hold.Level,
        Rotation = new Quaternion(0f, 0f, 0f, 1f),
        Scale = MaxScale,
        Offset = new Vector3(Out, 0f, 0f)
      };
      // With no parts, or only zero-length ones, the defaults stand: level, unturned, full scale,
      // default offset.
      if (parts == null || parts.Count == 0) return fit;

      var primary = -1;
      var primaryAxis = 0;
      var primaryLength = 0f;
      var secondLength = 0f;
      var runnerUp = 0f;
      // A part that only ties the current longest counts as second, so two equal parts never make
      // one dominant.
      for (var p = 0; p < parts.Count; p++)
      {
        var d = parts[p].Max - parts[p].Min;
        var l = new Vector3(d.x * Side(parts[p], 0).magnitude, d.y * Side(parts[p], 1).magnitude,
          d.z * Side(parts[p], 2).magnitude);
        var longest = l.x >= l.y && l.x >= l.z ? 0 : l.y >= l.z ? 1 : 2;
        var along = l[longest];
        // The part's middle extent: the sum less the largest and the smallest.
        var across = l.x + l.y + l.z - along - Mathf.Min(l.x, Mathf.Min(l.y, l.z));
        if (along > primaryLength)
        {
          secondLength = primaryLength;
          primaryLength = along;
          primary = p;
          primaryAxis = longest;
          runnerUp = across;
        }
        else if (along > secondLength)
        {
          secondLength = along;
        }
      }
      if (primary < 0) return fit;

      // Example: 1.2 long and 0.7 wide is slender, since 1.2 >= 1.05.
      var slender = primaryLength >= runnerUp * Slender;
      fit.Hold = HoldOf(skill, slender);

      if (fit.Hold != Hold.Level)
      {
        var toward = Vector3.forward;
        var dominant = primaryLength >= secondLength * Dominant;
        if (dominant)
        {
          // A mostly sideways axis is pointed towards the side the part's centre lies on; any
          // other is pointed forward.
          var side = Side(parts[primary], primaryAxis).normalized;
          var flip = Mathf.Abs(side.z) < 0.5f
            ? Vector3.Dot(parts[primary].ToHand.MultiplyPoint3x4(
                (parts[primary].Min + parts[primary].Max) * 0.5f), side) < 0f
            : side.z < 0f;
          if (flip)
            side = -side;
          toward = side;
        }

        // && binds tighter here: spears always swap the upright turn for the downward one, axes
        // only when not dominant or in the half solve. Fit.Hold stays Up either way.
        var levels = skill == Skills.SkillType.Spears
          || (!dominant || half) && skill == Skills.SkillType.Axes;
        // The rightmost turn applies first: the long axis is brought onto forward, then the hold's
        // turn follows.
        fit.Rotation = Turn(fit.Hold == Hold.Up && levels ? Hold.Down : fit.Hold)
          * Between(toward, Vector3.forward);

        // Two equal parts of an axe or a knife are worn as a crossed pair.
        fit.Pair = !half && !dominant && parts.Count == 2 && fit.Hold == Hold.Up
          && (skill == Skills.SkillType.Axes || skill == Skills.SkillType.Knives);

        if (half && fit.Hold == Hold.Up)
        {
          Measure(parts[primary], out _, out var middleAxis, out var lengths);
          var thinnest = Mathf.Min(lengths.x, Mathf.Min(lengths.y, lengths.z));
          if (lengths[middleAxis] >= thinnest * Flat)
          {
            var middle = (parts[primary].Min[middleAxis] + parts[primary].Max[middleAxis]) * 0.5f;
            var face = fit.Rotation * Side(parts[primary], middleAxis) * (middle < 0f ? -1f : 1f);
            // A face nearly along the spine has no usable heading. Otherwise, turning about y by
            // the face's heading brings it onto x.
            if (face.x * face.x + face.z * face.z > 0.01f)
            {
              var halfAngle = Mathf.Atan2(face.z, face.x) * 0.5f;
              fit.Rotation = new Quaternion(0f, Mathf.Sin(halfAngle), 0f, Mathf.Cos(halfAngle)) * fit.Rotation;
            }
          }
        }
      }

      // Fit along the axis the guard now stands it on.
      var bound = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
      var far = -bound;
      // Bounds over all eight corners of every part, after the turn. Scaling comes afterwards,
      // about the carrier's origin.
      foreach (var part in parts)
      {
        for (var c = 0; c < 8; c++)
        {
          var corner = fit.Rotation * part.ToHand.MultiplyPoint3x4(new Vector3(
            (c & 1) == 0 ? part.Min.x : part.Max.x,
            (c & 2) == 0 ? part.Min.y : part.Max.y,
            (c & 4) == 0 ? part.Min.z : part.Max.z));
          bound = Vector3.Min(bound, corner);
          far = Vector3.Max(far, corner);
        }
      }
      var size = far - bound;
      var lowBound = fit.Hold == Hold.Up ? TallFloor : Floor;
      var highBound = fit.Hold == Hold.Up ? TallCeiling : Ceiling;
      // The room is 0.9 level, 1.7 upright, and 1.2 tilted down or as a bow. Example: an upright
      // weapon 2.0 tall gives 1.7 / 2.0 = 0.85, capped at 0.7; one 3.0 tall gives about 0.57.
      var available = fit.Hold == Hold.Level ? LevelLength : highBound - lowBound;
      // A weapon carried level is measured along its longest extent, any other by its height.
      var measure = fit.Hold == Hold.Level ? Mathf.Max(size.x, Mathf.Max(size.y, size.z)) : size.y;
      // A zero, NaN or infinite size keeps MaxScale.
      if (measure > 0f && !float.IsNaN(measure) && !float.IsInfinity(measure))
        fit.Scale = Mathf.Min(MaxScale, available / measure);

      bound *= fit.Scale;
      far *= fit.Scale;
      fit.Length = Mathf.Max(0f, fit.Hold == Hold.Level ? far.z : far.y);
      if (fit.Hold == Hold.Up)
      {
        // An upright weapon is centred on the middle of its range, 1.0. Example: anchor 1.2 and a
        // span of -0.3 to 0.9 put its centre at 1.5, so the offset is -0.5.
        fit.Offset.y = (lowBound + highBound) * 0.5f
          - (anchorHeight + (bound.y + far.y) * 0.5f);
      }
      else if (fit.Hold != Hold.Level)
      {
        // Moved only when out of range, with the floor checked first, so one taller than the range
        // keeps its foot on the floor. A level weapon is never shifted up or down.
        if (anchorHeight + bound.y < lowBound)
          fit.Offset.y = lowBound - (anchorHeight + bound.y);
        else if (anchorHeight + far.y > highBound)
          fit.Offset.y = highBound - (anchorHeight + far.y);
      }

      // A weapon reaching too far past the back is brought across until it is clear.
      if (-bound.x > Clear) fit.Offset.x += -bound.x - Clear;
      // Low and High are relative to the anchor; anchorHeight is not added.
      fit.Low = bound + fit.Offset;
      fit.High = far + fit.Offset;
      return fit;
    }
  }
}
