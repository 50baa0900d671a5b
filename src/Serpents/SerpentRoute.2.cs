/*
 * Records a route between two depots as a list of sampled positions, checks it, and stores it in a
 * ZPackage. Setup moves through DepotA, Recording and DepotB. Start or SetDepot(0) fixes the first
 * anchor, BeginRecording opens the path, Append adds samples, and Finish or SetDepot(1) closes it
 * at the second depot; ClearDepot steps back. Length must always equal the horizontal sum of the
 * segments between Points. Valid checks that rule together with the chest lists kept by Assign,
 * Remove and Keep. Write and Read share one field order, and Read rebuilds Length from the points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
namespace Fenvelor.Serpents
{
    internal sealed class SerpentRoute
    {
        /// <summary>
        /// Cap for newly recorded journeys, checked in Sample and SetDepot; Limit formats it for
        /// messages as "3,000 m".
        /// </summary>
        internal const double MaxLength = 3000;
        /// <summary>
        /// Bound that only Valid uses, so a stored route of up to 10,000 m still loads. Appending
        /// to such a route fails, because Sample tests against MaxLength.
        /// </summary>
        private const double LegacyMaxLength = 10000;
        internal const float LinkRadius = 30f, DepotRadius = 30f, ServiceRadius = 45f;
        /// <summary>
        /// Per-list cap on Sources and Destinations, enforced by Assign, ValidDepot and ReadDepot.
        /// </summary>
        internal const int MaxLinks = 5;
        /// <summary>
        /// Upper bound on samples, checked while recording, in Valid, and in Read before anything
        /// is allocated.
        /// </summary>
        internal const int MaxPoints = 22000;
        internal static readonly string Limit = MaxLength.ToString("N0", CultureInfo.InvariantCulture) + " m";
        /// <summary>
        /// One end of the route. Anchor is where the path starts or ends, and Structure is the
        /// chest link it is bound to (null until set). The lists hold chest links within 30 m of
        /// the anchor. FullThreshold must stay between 1 and the number of Sources, or exactly 1
        /// when there are none.
        /// </summary>
        internal sealed class Depot
        {
            internal Vector3 Anchor;
            internal FarmStorageState.Link Structure;
            internal bool Wait, Hold;
            internal readonly List<FarmStorageState.Link> Sources = new List<FarmStorageState.Link>();
            internal readonly List<FarmStorageState.Link> Destinations = new List<FarmStorageState.Link>();
            internal int FullThreshold = 1;
        }
        internal enum SetupStep { DepotA, Recording, DepotB }
        /// <summary>
        /// Only A starts with Wait set.
        /// </summary>
        internal Depot A = new Depot { Wait = true }, B = new Depot();
        internal readonly List<Vector3> Points = new List<Vector3>();
        internal double Length;
        internal SetupStep Step;
        /// <summary>
        /// LastSample is in DateTime ticks, which Time bounds and Sample divides by 10,000,000 to
        /// get seconds. Editor must be non-zero for Start and Valid.
        /// </summary>
        internal long LastSample, Editor;
        internal bool Recording
        {
            get => Step == SetupStep.Recording;
        }
        /// <summary>
        /// Length of the first segment, from A's anchor to the first real sample. For points at 0,
        /// 2, 10 and 12 m along a line, this gives 2. A path of fewer than three points has no
        /// inner samples, so the result is 0.
        /// </summary>
        internal double BerthStart
        {
            get
            {
                if (Points.Count < 3)
                {
                    return 0;
                }
                return Distance(Points[0], Points[1]);
            }
        }
        /// <summary>
        /// Distance along the path where the last segment begins; the same points give 12 - 2 = 10.
        /// The result is never below BerthStart. With fewer than three points it is the whole
        /// Length.
        /// </summary>
        internal double BerthEnd
        {
            get
            {
                if (Points.Count < 3)
                {
                    return Length;
                }
                return Math.Max(BerthStart, Length - Distance(Points[Points.Count - 2], Points[Points.Count - 1]));
            }
        }
        /// <summary>
        /// Depot 0 maps to the start berth; any other value maps to the end berth.
        /// </summary>
        internal double Berth(int depot)
        {
            return depot == 0 ? BerthStart : BerthEnd;
        }
        /// <summary>
        /// True only when both routes have chests bound at both ends and the two chest pairs match,
        /// in either order. A null route or an unbound end counts as Guid.Empty, which never
        /// matches.
        /// </summary>
        internal static bool SamePair(SerpentRoute a, SerpentRoute b)
        {
            Guid ac = a?.A.Structure?.Chest ?? Guid.Empty, bc = a?.B.Structure?.Chest ?? Guid.Empty,
                oa = b?.A.Structure?.Chest ?? Guid.Empty, ob = b?.B.Structure?.Chest ?? Guid.Empty;
            return ac != Guid.Empty && bc != Guid.Empty && oa != Guid.Empty && ob != Guid.Empty && ((ac == oa && bc == ob) || (ac == ob && bc == oa));
        }
        /// <summary>
        /// Builds a route at step DepotA with one point, with both anchors on that point. It throws
        /// rather than returning a reason, because no route exists yet to report one.
        /// </summary>
        internal static SerpentRoute Start(Vector3 anchor, long editor, long now)
        {
            if (!Point(anchor) || editor == 0 || !Time(now))
            {
                throw new ArgumentException("Invalid route start");
            }

            var route = new SerpentRoute { Editor = editor, LastSample = now };
            route.A.Anchor = route.B.Anchor = anchor;
            route.Points.Add(anchor);
            return route;
        }
        /// <summary>
        /// Opens recording from depot A. It is allowed only at step DepotA, with the rider within
        /// 30 m horizontally of A's anchor, and with a clock that has not gone backwards. On
        /// failure nothing changes.
        /// </summary>
        internal bool BeginRecording(Vector3 position, long now, out string reason)
        {
            reason = "";
            if (Step != SetupStep.DepotA)
            {
                return Fail(out reason, "A journey is already recorded or recording.");
            }
            if (!Point(position) || Distance(position, A.Anchor) > DepotRadius)
            {
                return Fail(out reason, "Return within " + DepotRadius + " m of depot A.");
            }
            if (!Time(now) || now < LastSample)
            {
                return Fail(out reason, "The route clock is unavailable.");
            }
            // The path always restarts at A's anchor, so Valid's rule that the first point sits on
            // A holds.
            Points.Clear();
            Points.Add(A.Anchor);
            Length = 0;
            LastSample = now;
            Step = SetupStep.Recording;
            // If the rider is more than 1 mm from the anchor, that gap becomes the first segment.
            // For example, starting 4 m away gives two points and a Length of 4.
            var start = Distance(A.Anchor, position);
            if (start > .001)
            {
                Points.Add(position);
                Length = start;
            }
            return true;
        }
        /// <summary>
        /// Binds depot 0 or depot 1 to a chest within 30 m horizontally. The structure's position,
        /// not the rider's, becomes the anchor. Depot 0 may change only before recording. Depot 1
        /// needs an active recording bound at A and a different chest at B.
        /// </summary>
        internal bool SetDepot(int depot, FarmStorageState.Link structure, Vector3 position, long now, out string reason)
        {
            reason = "";
            if (!ValidLink(structure) || !Point(position) || Distance(position, structure.Position) > DepotRadius)
            {
                return Fail(out reason, "Bring the serpent within " + DepotRadius + " m of the water depot.");
            }
            if (depot == 0)
            {
                if (Step != SetupStep.DepotA)
                {
                    return Fail(out reason, "Clear depot A before changing the start of a recorded journey.");
                }
                // Rebinding A replaces both depots, so every chest assignment and the recorded
                // path are dropped.
                A = new Depot { Anchor = structure.Position, Structure = Copy(structure), Wait = true };
                B = new Depot { Anchor = structure.Position };
                Points.Clear();
                Points.Add(A.Anchor);
                Length = 0;
                LastSample = now;
                return true;
            }
            if (depot != 1 || !Recording || A.Structure == null || A.Structure.Chest == structure.Chest)
            {
                return Fail(out reason, "Record from depot A to a different water depot.");
            }
            // All sampling and limit checks run on a copy, so any failure below leaves this route
            // untouched.
            var route = Clone();
            if (!route.Sample(position, now, true, out reason))
            {
                return false;
            }
            // The path is closed with a straight segment to the structure's position, so the last
            // point lands exactly on B's anchor, as Valid requires for DepotB. That segment also
            // counts against MaxLength.
            var direct = Distance(route.Points[route.Points.Count - 1], structure.Position);
            if (route.Length + direct > MaxLength || route.Points.Count >= MaxPoints)
            {
                return Fail(out reason, "The recorded route has reached " + Limit + ".");
            }
            if (direct > .001)
            {
                route.Points.Add(structure.Position);
                route.Length += direct;
            }
            if (route.Length < 3 || route.Points.Count < 2)
            {
                return Fail(out reason, "Ride at least 3 m before setting depot B.");
            }
            // Commit all public state only after the whole setup is known to be valid.
            B = new Depot { Anchor = structure.Position, Structure = Copy(structure) };
            Points.Clear();
            Points.AddRange(route.Points);
            Length = route.Length;
            LastSample = now;
            Step = SetupStep.DepotB;
            return true;
        }
        /// <summary>
        /// Depot 0 resets everything except A's anchor. It keeps no structure, no chest lists and
        /// no path, and returns to DepotA. Any other value unbinds B and re-anchors it on the last
        /// recorded point. If the journey had been finished, it reopens recording so the path can
        /// be extended.
        /// </summary>
        internal void ClearDepot(int depot, long now)
        {
            if (depot == 0)
            {
                A = new Depot { Anchor = A.Anchor, Wait = true };
                B = new Depot { Anchor = A.Anchor };
                Points.Clear();
                Points.Add(A.Anchor);
                Length = 0;
                Step = SetupStep.DepotA;
            }
            else
            {
                B = new Depot { Anchor = Points[Points.Count - 1] };
                if (Step == SetupStep.DepotB)
                {
                    Step = SetupStep.Recording;
                }
            }
            // Resetting the clock stops time spent while cleared from counting as a gap on the
            // next sample.
            LastSample = now;
        }
        internal bool Append(Vector3 position, long now, out string reason)
        {
            return Sample(position, now, false, out reason);
        }
        /// <summary>
        /// Checks one position against the last kept point and keeps it if it moved far enough.
        /// Final samples also keep tiny moves, so Finish and SetDepot end on the exact position.
        /// </summary>
        private bool Sample(Vector3 position, long now, bool final, out string reason)
        {
            reason = "";
            if (!Recording || Points.Count == 0)
            {
                return Fail(out reason, "Start recording the journey first.");
            }
            if (!Point(position) || !Time(now) || now < LastSample)
            {
                return Fail(out reason, "The route sample is invalid.");
            }
            var d = Distance(Points[Points.Count - 1], position);
            // The allowed jump grows by 14 m per elapsed second on top of 4 m, capped at 5 s.
            // After 1 s, 18 m passes; after 5 s or more, 74 m is the ceiling. A pause over 5 s
            // with more than 3 m of movement also counts as a break.
            var seconds = (now - LastSample) / 10000000d;
            if (d > 4 + Math.Min(5, seconds) * 14 || (seconds > 5 && d > 3))
            {
                return Fail(out reason, "Journey interrupted. Return to the last recorded point or record again.");
            }
            if (Length + d > MaxLength)
            {
                return Fail(out reason, "The recorded route has reached " + Limit + ".");
            }
            // Moves under 0.5 m are not stored, but distance is always measured from the last kept
            // point. Slow creeping therefore builds up until it crosses 0.5 m, and Length still
            // matches Points.
            if (d >= .5 || (final && d > .001))
            {
                if (Points.Count >= MaxPoints)
                {
                    return Fail(out reason, "The route has too many samples; record a shorter journey.");
                }
                Points.Add(position);
                Length += d;
            }
            // The clock advances even when the point is skipped, so the elapsed time in the gap
            // check restarts at each sample.
            LastSample = now;
            return true;
        }
        /// <summary>
        /// Closes the journey where the rider stands, without binding a chest. The route must total
        /// at least 3 m with two or more points. B's anchor moves to the last point, so the DepotB
        /// check in Valid holds.
        /// </summary>
        internal bool Finish(Vector3 position, long now, out string reason)
        {
            if (!Sample(position, now, true, out reason))
            {
                return false;
            }
            if (Length < 3 || Points.Count < 2)
            {
                return Fail(out reason, "Ride at least 3 m before setting depot B.");
            }
            B.Anchor = Points[Points.Count - 1];
            Step = SetupStep.DepotB;
            return true;
        }
        /// <summary>
        /// Adds a chest link to one depot's source or destination list, or overwrites the entry at
        /// index replacing when it is not -1. B accepts links only after the journey is finished.
        /// The stored link is a copy, so later edits to the caller's object do not reach the route.
        /// </summary>
        internal bool Assign(int depot, FarmStorageState.Link link, bool source, int replacing, out string reason)
        {
            reason = "";
            if (depot < 0 || depot > 1 || !ValidLink(link))
            {
                return Fail(out reason, "The chest link is invalid.");
            }
            if (depot == 1 && Step != SetupStep.DepotB)
            {
                return Fail(out reason, "Finish the journey before assigning depot B.");
            }
            var d = depot == 0 ? A : B;
            // 900 is 30 squared. This is a full 3D distance, unlike Distance, so height counts
            // here.
            if ((link.Position - d.Anchor).sqrMagnitude > 900)
            {
                return Fail(out reason, "The chest must be within 30 m of the depot.");
            }
            var list = source ? d.Sources : d.Destinations;
            // An index past the end of the list means the list changed since the caller read it,
            // and the request is refused.
            if (replacing < -1 || replacing >= list.Count)
            {
                return Fail(out reason, "The selected chest assignment changed.");
            }
            // A chest in one role at either depot cannot take the other role at any depot. The
            // same chest may still appear in the same role at both depots.
            foreach (var other in new[] { A, B })
            {
                var opposite = source ? other.Destinations : other.Sources;
                foreach (var l in opposite)
                {
                    if (l.Chest == link.Chest)
                    {
                        return Fail(out reason, "A chest cannot be both a source and destination for this serpent.");
                    }
                }
            }
            // The slot being replaced is skipped, so a chest can be written back over itself.
            for (var i = 0; i < list.Count; i++)
            {
                if (i != replacing && list[i].Chest == link.Chest)
                {
                    return Fail(out reason, "This chest is already in this depot list.");
                }
            }
            if (replacing == -1 && list.Count >= MaxLinks)
            {
                return Fail(out reason, "Each depot list supports five chests.");
            }
            if (replacing == -1)
            {
                list.Add(Copy(link));
            }
            else
            {
                list[replacing] = Copy(link);
            }
            return true;
        }
        internal bool Remove(int depot, bool source, int index)
        {
            if (depot < 0 || depot > 1)
            {
                return false;
            }
            var d = depot == 0 ? A : B;
            var list = source ? d.Sources : d.Destinations;
            if (index < 0 || index >= list.Count)
            {
                return false;
            }
            list.RemoveAt(index);
            // This keeps FullThreshold within what ValidDepot accepts. A threshold of 3 with
            // sources cut to 2 becomes 2; with no sources left it becomes 1.
            d.FullThreshold = Math.Max(1, Math.Min(d.FullThreshold, d.Sources.Count));
            return true;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so Fail runs only when the route is invalid,
        /// unfinished or shorter than 3 m. In that case it sets the reason and returns false.
        /// </summary>
        internal bool Complete(out string reason)
        {
            reason = "";
            return Valid() && Step == SetupStep.DepotB && Length >= 3
                || Fail(out reason, "Record and finish a valid journey first.");
        }
        /// <summary>
        /// Carries chest lists and Wait from an older route, matched by the chest bound at each
        /// end. A match can come from the old opposite end, so swapped depots keep their lists.
        /// Hold and FullThreshold are always reset.
        /// </summary>
        internal void Keep(SerpentRoute old)
        {
            foreach (var end in new[] { A, B })
            {
                var match = old == null || end.Structure == null ? null
                    : new[] { old.A, old.B }.FirstOrDefault(d => d.Structure != null && d.Structure.Chest == end.Structure.Chest);
                end.Sources.Clear();
                end.Destinations.Clear();
                end.Hold = false;
                end.FullThreshold = 1;
                end.Wait = true;
                if (match != null)
                {
                    end.Sources.AddRange(match.Sources.Select(Copy));
                    end.Destinations.AddRange(match.Destinations.Select(Copy));
                    end.Wait = match.Wait;
                }
            }
            // If the carried lists break a rule, such as chests now farther than 30 m from a moved
            // anchor or a role conflict, every list is dropped from both ends.
            if (Valid())
            {
                return;
            }
            foreach (var d in new[] { A, B })
            {
                d.Sources.Clear();
                d.Destinations.Clear();
            }
        }
        /// <summary>
        /// Deep copy: new depots and new link objects, so editing the clone never changes this
        /// route.
        /// </summary>
        internal SerpentRoute Clone()
        {
            var r = new SerpentRoute { A = Copy(A), B = Copy(B), Length = Length, Step = Step, LastSample = LastSample, Editor = Editor };
            r.Points.AddRange(Points);
            return r;
        }
        private static Depot Copy(Depot d)
        {
            var copy = new Depot { Anchor = d.Anchor, Structure = d.Structure == null ? null : Copy(d.Structure), FullThreshold = d.FullThreshold, Wait = d.Wait, Hold = d.Hold };
            foreach (var l in d.Sources)
            {
                copy.Sources.Add(Copy(l));
            }
            foreach (var l in d.Destinations)
            {
                copy.Destinations.Add(Copy(l));
            }
            return copy;
        }
        private static FarmStorageState.Link Copy(FarmStorageState.Link link)
        {
            return new FarmStorageState.Link { Chest = link.Chest, Hint = link.Hint, Position = link.Position, Player = link.Player, Prefab = link.Prefab };
        }
        /// <summary>
        /// Checks every rule the editing methods keep: field ranges, per-depot limits, and no chest
        /// as both a source and a destination. It also checks that Length matches the points within
        /// 1 mm, and that the path's ends match the current step.
        /// </summary>
        internal bool Valid()
        {
            if (A == null || B == null || Editor == 0 || !Time(LastSample) || Step < SetupStep.DepotA || Step > SetupStep.DepotB ||
                Points.Count < 1 || Points.Count > MaxPoints || double.IsNaN(Length) || double.IsInfinity(Length) ||
                Length < 0 || Length > LegacyMaxLength || !ValidDepot(A) || !ValidDepot(B))
            {
                return false;
            }
            var source = new HashSet<Guid>();
            foreach (var d in new[] { A, B })
            {
                foreach (var l in d.Sources)
                {
                    source.Add(l.Chest);
                }
            }
            foreach (var d in new[] { A, B })
            {
                foreach (var l in d.Destinations)
                {
                    if (source.Contains(l.Chest))
                    {
                        return false;
                    }
                }
            }
            // Length is recomputed from the points here. Read sets it the same way, so a decoded
            // route passes this check unless its points are bad.
            var expected = 0d;
            for (var i = 0; i < Points.Count; i++)
            {
                if (!Point(Points[i]))
                {
                    return false;
                }
                if (i > 0)
                {
                    expected += Distance(Points[i - 1], Points[i]);
                }
            }
            // At DepotA the path must be A's anchor alone with zero length. At DepotB it must end
            // on B's anchor.
            return Math.Abs(expected - Length) < .001 && Distance(Points[0], A.Anchor) < .001
                && (Step != SetupStep.DepotA || (Points.Count == 1 && Length == 0))
                && (Step != SetupStep.DepotB || (Points.Count >= 2 && Distance(Points[Points.Count - 1], B.Anchor) < .001));
        }
        /// <summary>
        /// A bound structure must sit on the anchor. Each list must hold distinct chests, all
        /// within 30 m in 3D, and FullThreshold must stay in range.
        /// </summary>
        private static bool ValidDepot(Depot d)
        {
            if (!Point(d.Anchor) || d.FullThreshold < 1 || d.FullThreshold > Math.Max(1, d.Sources.Count) || d.Sources.Count > MaxLinks || d.Destinations.Count > MaxLinks)
            {
                return false;
            }
            if (d.Structure != null)
            {
                if (!ValidLink(d.Structure) || (d.Structure.Position - d.Anchor).sqrMagnitude > .001f)
                {
                    return false;
                }
            }
            foreach (var list in new[] { d.Sources, d.Destinations })
            {
                var ids = new HashSet<Guid>();
                foreach (var l in list)
                {
                    if (!ValidLink(l) || !ids.Add(l.Chest) || (l.Position - d.Anchor).sqrMagnitude > 900)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// A usable link has a non-empty chest ID, non-zero Player and Prefab, and a position that
        /// passes Point.
        /// </summary>
        private static bool ValidLink(FarmStorageState.Link l)
        {
            return l != null && l.Chest != Guid.Empty && l.Player != 0 && l.Prefab != 0 && Point(l.Position);
        }
        internal static bool Point(Vector3 p)
        {
            return FarmCensus.Point(p).IsValid;
        }
        internal static bool Time(long value)
        {
            return value >= 0 && value <= DateTime.MaxValue.Ticks;
        }
        /// <summary>
        /// Horizontal distance on x and z, ignoring height, computed in doubles. All Length and
        /// radius checks using it are therefore flat.
        /// </summary>
        internal static double Distance(Vector3 a, Vector3 b)
        {
            var dx = a.x - (double)b.x;
            var dz = a.z - (double)b.z;
            return Math.Sqrt(dx * dx + dz * dz);
        }
        private static bool Fail(out string reason, string message) { reason = message; return false; }
        /// <summary>
        /// Length is not written, because Read derives it from the points.
        /// </summary>
        internal void Write(ZPackage p)
        {
            WriteDepot(p, A);
            WriteDepot(p, B);
            p.Write((int)Step);
            p.Write(LastSample);
            p.Write(Editor);
            p.Write(Points.Count);
            foreach (var point in Points)
            {
                p.Write(point);
            }
        }
        /// <summary>
        /// Throws InvalidDataException on bad counts or on a route that fails Valid, so callers
        /// never receive a partial route.
        /// </summary>
        internal static SerpentRoute Read(ZPackage p, int schema = 2)
        {
            var r = new SerpentRoute { A = ReadDepot(p, schema), B = ReadDepot(p, schema), Step = (SetupStep)p.ReadInt(), LastSample = p.ReadLong(), Editor = p.ReadLong() };
            // The check below assumes 12 bytes per sample, three floats. A count larger than the
            // bytes left in the package is refused.
            var count = p.ReadInt();
            // Refuse malformed sample counts before allocating.
            if (count < 1 || count > MaxPoints || count > (p.Size() - p.GetPos()) / 12)
            {
                throw new InvalidDataException("Invalid route sample count");
            }
            for (var i = 0; i < count; i++)
            {
                var point = p.ReadVector3();
                if (i > 0)
                {
                    r.Length += Distance(r.Points[i - 1], point);
                }
                r.Points.Add(point);
            }
            if (!r.Valid())
            {
                throw new InvalidDataException("Invalid serpent route");
            }
            return r;
        }
        /// <summary>
        /// Field order is anchor, threshold, Wait, Hold, a structure flag with an optional link,
        /// then each list's count and links. ReadDepot must read in the same order.
        /// </summary>
        private static void WriteDepot(ZPackage p, Depot d)
        {
            p.Write(d.Anchor);
            p.Write(d.FullThreshold);
            p.Write(d.Wait);
            p.Write(d.Hold);
            p.Write(d.Structure != null);
            if (d.Structure != null)
            {
                HaulerState.WriteLink(p, d.Structure);
            }
            foreach (var list in new[] { d.Sources, d.Destinations })
            {
                p.Write(list.Count);
                foreach (var link in list)
                {
                    HaulerState.WriteLink(p, link);
                }
            }
        }
        /// <summary>
        /// schema selects the optional fields. Hold is read only from 4, and the structure flag
        /// only from 2. Passing a schema that does not match the writer shifts every later field.
        /// </summary>
        private static Depot ReadDepot(ZPackage p, int schema)
        {
            var d = new Depot { Anchor = p.ReadVector3(), FullThreshold = p.ReadInt(), Wait = p.ReadBool() };
            if (schema >= 4)
            {
                d.Hold = p.ReadBool();
            }
            if (schema >= 2 && p.ReadBool())
            {
                d.Structure = HaulerState.ReadLink(p);
            }
            foreach (var list in new[] { d.Sources, d.Destinations })
            {
                var count = p.ReadInt();
                // Counts outside 0 to MaxLinks are refused before any link is read.
                if (count < 0 || count > MaxLinks)
                {
                    throw new InvalidDataException("Invalid depot link count");
                }
                for (var i = 0; i < count; i++)
                {
                    list.Add(HaulerState.ReadLink(p));
                }
            }
            return d;
        }
    }
}
