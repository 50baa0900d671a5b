/*
 * Models a serpent's two-depot route, which is set up in steps: choose depot A, record a journey
 * as sampled horizontal points, then set or finish depot B. Each depot then holds up to five chest
 * links as pickup sources or drop-off destinations. Recording accepts a sample only when the
 * distance moved is plausible for the time elapsed, and it keeps Length equal to the summed
 * segment lengths, capped at MaxLength. Valid re-checks every invariant, and Read calls it after
 * deserializing and throws on failure. Write and Read must keep the same field order, and Read
 * still accepts older schemas that lack Hold, Structure or PickUp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Fenvelor.Hauling;
using Fenvelor.Farming;

namespace Fenvelor.Serpents
{
    /// <summary>
    /// Editing methods report failure by returning false with a user-facing reason; Start and Read
    /// throw instead.
    /// </summary>
    internal sealed class SerpentRoute
    {
        /// <summary>
        /// Valid compares Step with &lt; and &gt;, so these values must stay in setup order.
        /// </summary>
        internal enum SetupStep { DepotA, Recording, DepotB }
        internal sealed class Depot
        {
            internal Vector3 Anchor;
            internal FarmStorageState.Link Structure;
            internal bool Wait, Hold;
            internal readonly List<FarmStorageState.Link> Sources = new List<FarmStorageState.Link>();
            internal readonly List<FarmStorageState.Link> Destinations = new List<FarmStorageState.Link>();
            /// <summary>
            /// Kept between 1 and max(1, Sources.Count) by Remove and OneWay; ValidDepot rejects
            /// anything outside that range.
            /// </summary>
            internal int FullThreshold = 1;
        }

        /// <summary>
        /// New recordings stop at MaxLength, while Valid accepts up to LegacyMaxLength, so longer
        /// routes saved earlier still load.
        /// </summary>
        internal const double MaxLength = 3000, LegacyMaxLength = 10000;
        internal const float LinkRadius = 30, DepotRadius = 30, ServiceRadius = 45;
        internal const int MaxLinks = 5, MaxPoints = 22000;
        /// <summary>
        /// Invariant culture with N0 yields "3,000 m" whatever the player's locale.
        /// </summary>
        internal static readonly string Limit = MaxLength.ToString("N0", CultureInfo.InvariantCulture) + " m";

        internal Depot A = new Depot { Wait = true }, B = new Depot();
        internal readonly List<Vector3> Points = new List<Vector3>();
        /// <summary>
        /// Selects the depot that loads cargo; the other depot is the drop-off, and OneWay and
        /// Valid enforce that split.
        /// </summary>
        internal int PickUp; // 0 A, 1 B
        internal double Length;
        internal SetupStep Step;
        /// <summary>
        /// Both times are DateTime ticks (Sample divides by 10,000,000 to get seconds); Editor must
        /// be nonzero for Valid.
        /// </summary>
        internal long LastSample, Editor;
        internal Depot PickUpDepot { get { return PickUp == 0 ? A : B; } }
        internal Depot DropOffDepot { get { return PickUp == 0 ? B : A; } }
        internal string PickUpLetter { get { return PickUp == 0 ? "A" : "B"; } }
        internal string DropOffLetter { get { return PickUp == 0 ? "B" : "A"; } }
        internal bool Recording { get { return Step == SetupStep.Recording; } }
        /// <summary>
        /// Route distance at the first recorded sample past depot A; with two segments of 3 m and 2
        /// m this is 3.
        /// </summary>
        internal double BerthStart { get { return Points.Count < 3 ? 0 : Distance(Points[0], Points[1]); } }
        internal double BerthEnd
        {
            // Length minus the final segment, never below BerthStart: for Length 100 with a 4 m
            // last segment this is 96, and for segments 3 and 2 it is max(3, 3) = 3.
            get { return Points.Count < 3 ? Length : Math.Max(BerthStart, Length - Distance(Points[Points.Count - 2], Points[Points.Count - 1])); }
        }
        internal double Berth(int depot) { return depot == 0 ? BerthStart : BerthEnd; }

        /// <summary>
        /// True only when both routes join the same two depot chests in either order; a null route
        /// or a missing structure yields false.
        /// </summary>
        internal static bool SamePair(SerpentRoute a, SerpentRoute b)
        {
            Guid a1 = a == null || a.A.Structure == null ? Guid.Empty : a.A.Structure.Chest;
            Guid a2 = a == null || a.B.Structure == null ? Guid.Empty : a.B.Structure.Chest;
            Guid b1 = b == null || b.A.Structure == null ? Guid.Empty : b.A.Structure.Chest;
            Guid b2 = b == null || b.B.Structure == null ? Guid.Empty : b.B.Structure.Chest;
            return a1 != Guid.Empty && a2 != Guid.Empty && b1 != Guid.Empty && b2 != Guid.Empty
                && ((a1 == b1 && a2 == b2) || (a1 == b2 && a2 == b1));
        }

        /// <summary>
        /// Both anchors start at the same point, and the route holds that single point in the
        /// DepotA step.
        /// </summary>
        internal static SerpentRoute Start(Vector3 anchor, long editor, long now)
        {
            if (!Point(anchor) || editor == 0 || !Time(now)) throw new ArgumentException("Invalid route start");
            var r = new SerpentRoute { Editor = editor, LastSample = now };
            r.A.Anchor = r.B.Anchor = anchor;
            r.Points.Add(anchor);
            return r;
        }

        /// <summary>
        /// Restarts Points from A.Anchor rather than from the rider, then adds the rider's position
        /// if it is over 1 mm away, so Length starts as that gap.
        /// </summary>
        internal bool BeginRecording(Vector3 position, long now, out string reason)
        {
            reason = "";
            if (Step != SetupStep.DepotA) return Fail(out reason, "A journey is already recorded or recording.");
            if (!Point(position) || Distance(position, A.Anchor) > DepotRadius)
                return Fail(out reason, "Return within " + ((int)DepotRadius) + " m of depot A.");
            if (!Time(now) || now < LastSample) return Fail(out reason, "The route clock is unavailable.");
            Points.Clear(); Points.Add(A.Anchor); Length = 0; LastSample = now;
            Step = SetupStep.Recording;
            double d = Distance(A.Anchor, position);
            if (d > .001) { Points.Add(position); Length = d; }
            return true;
        }

        /// <summary>
        /// Setting depot 0 resets the whole route; setting depot 1 ends the recording at the given
        /// structure.
        /// </summary>
        internal bool SetDepot(int depot, FarmStorageState.Link structure, Vector3 position, long now, out string reason)
        {
            reason = "";
            if (!ValidLink(structure) || !Point(position) || Distance(position, structure.Position) > DepotRadius)
                return Fail(out reason, "Bring the serpent within " + ((int)DepotRadius) + " m of the water depot.");
            if (depot == 0)
            {
                if (Step != SetupStep.DepotA) return Fail(out reason, "Clear depot A before changing the start of a recorded journey.");
                A = new Depot { Anchor = structure.Position, Structure = CopyLink(structure), Wait = true };
                B = new Depot { Anchor = structure.Position };
                Points.Clear(); Points.Add(A.Anchor); Length = 0; LastSample = now;
                return true;
            }
            if (depot != 1 || !Recording || A.Structure == null || A.Structure.Chest == structure.Chest)
                return Fail(out reason, "Record from depot A to a different water depot.");
            // Work on a copy so a failed final sample or length check leaves this route untouched.
            SerpentRoute candidate = Clone();
            if (!candidate.Sample(position, now, true, out reason)) return false;
            // Straight leg from the last sample to the depot structure, which becomes the route's
            // final point.
            double tail = Distance(candidate.Points[candidate.Points.Count - 1], structure.Position);
            // Uses >= on the point count because the tail may add one more point.
            if (candidate.Length + tail > MaxLength || candidate.Points.Count >= MaxPoints)
                return Fail(out reason, "The recorded route has reached " + Limit + ".");
            if (tail > .001) { candidate.Points.Add(structure.Position); candidate.Length += tail; }
            // Example: a 2 m ride plus a 0.5 m tail gives 2.5 m, which is rejected.
            if (candidate.Length < 3 || candidate.Points.Count < 2)
                return Fail(out reason, "Ride at least 3 m before setting depot B.");
            B = new Depot { Anchor = structure.Position, Structure = CopyLink(structure) };
            Points.Clear(); Points.AddRange(candidate.Points); Length = candidate.Length; LastSample = now;
            Step = SetupStep.DepotB;
            return true;
        }

        /// <summary>
        /// Clearing A discards the recording, the chest lists and both structures, returning to
        /// DepotA at the old anchor. Clearing B keeps the points, moves B's anchor to the last
        /// point and drops its chests, reopening recording if it was finished.
        /// </summary>
        internal void ClearDepot(int depot, long now)
        {
            if (depot == 0)
            {
                A = new Depot { Anchor = A.Anchor, Wait = true };
                B = new Depot { Anchor = A.Anchor };
                Points.Clear(); Points.Add(A.Anchor); Length = 0; Step = SetupStep.DepotA;
            }
            else
            {
                B = new Depot { Anchor = Points[Points.Count - 1] };
                if (Step == SetupStep.DepotB) Step = SetupStep.Recording;
            }
            LastSample = now;
        }

        internal bool Append(Vector3 position, long now, out string reason)
        {
            return Sample(position, now, false, out reason);
        }

        /// <summary>
        /// Rejects jumps larger than the elapsed time allows. After 2 s the limit is 4 + 2×14 = 32
        /// m, and elapsed time counts at most 5 s, so the ceiling is 74 m. Once more than 5 s have
        /// passed, any move over 3 m fails. Moves under 0.5 m add no point, but LastSample still
        /// advances. A final sample keeps any move over 1 mm, so the route ends exactly at the
        /// rider.
        /// </summary>
        bool Sample(Vector3 position, long now, bool final, out string reason)
        {
            reason = "";
            if (!Recording || Points.Count == 0) return Fail(out reason, "Start recording the journey first.");
            if (!Point(position) || !Time(now) || now < LastSample) return Fail(out reason, "The route sample is invalid.");
            double d = Distance(Points[Points.Count - 1], position);
            // Ticks to seconds: 10,000,000 ticks per second.
            double seconds = (now - LastSample) / 10000000.0;
            if (d > 4 + Math.Min(5.0, seconds) * 14 || (seconds > 5 && d > 3))
                return Fail(out reason, "Journey interrupted. Return to the last recorded point or record again.");
            if (Length + d > MaxLength) return Fail(out reason, "The recorded route has reached " + Limit + ".");
            if (d >= .5 || (final && d > .001))
            {
                if (Points.Count >= MaxPoints) return Fail(out reason, "The route has too many samples; record a shorter journey.");
                Points.Add(position);
                Length += d;
            }
            LastSample = now;
            return true;
        }

        /// <summary>
        /// Ends the journey at the rider's position without linking a structure to depot B.
        /// </summary>
        internal bool Finish(Vector3 position, long now, out string reason)
        {
            if (!Sample(position, now, true, out reason)) return false;
            if (Length < 3 || Points.Count < 2)
                return Fail(out reason, "Ride at least 3 m before setting depot B.");
            B.Anchor = Points[Points.Count - 1];
            Step = SetupStep.DepotB;
            return true;
        }

        /// <summary>
        /// Adds a link when replacing is -1, otherwise overwrites that index. The source flag must
        /// match the current pickup side, so a stale UI after Reverse is refused.
        /// </summary>
        internal bool Assign(int depot, FarmStorageState.Link link, bool source, int replacing, out string reason)
        {
            reason = "";
            if (depot < 0 || depot > 1 || !ValidLink(link)) return Fail(out reason, "The chest link is invalid.");
            if (depot == 1 && Step != SetupStep.DepotB) return Fail(out reason, "Finish the journey before assigning depot B.");
            if (source != (depot == PickUp)) return Fail(out reason, "The route's direction changed. Open the depot again.");
            Depot d = depot == 0 ? A : B;
            if ((link.Position - d.Anchor).sqrMagnitude > DepotRadius * DepotRadius)
                return Fail(out reason, "The chest must be within " + ((int)DepotRadius) + " m of the depot.");
            List<FarmStorageState.Link> list = source ? d.Sources : d.Destinations;
            if (replacing < -1 || replacing >= list.Count) return Fail(out reason, "The selected chest assignment changed.");
            // A chest used as a source anywhere cannot be a destination anywhere, and vice versa,
            // across both depots.
            foreach (Depot other in new[] { A, B })
            {
                foreach (FarmStorageState.Link l in source ? other.Destinations : other.Sources)
                    if (l.Chest == link.Chest)
                        return Fail(out reason, "A chest cannot be both a source and destination for this serpent.");
            }
            // Skips the replaced slot so the same chest can be reassigned in place.
            for (int i = 0; i < list.Count; i++)
                if (i != replacing && list[i].Chest == link.Chest) return Fail(out reason, "This chest is already in this depot list.");
            if (replacing == -1 && list.Count >= MaxLinks) return Fail(out reason, "Each depot list supports five chests.");
            if (replacing == -1) list.Add(CopyLink(link)); else list[replacing] = CopyLink(link);
            return true;
        }

        internal bool Remove(int depot, bool source, int index)
        {
            if (depot < 0 || depot > 1) return false;
            Depot d = depot == 0 ? A : B;
            List<FarmStorageState.Link> list = source ? d.Sources : d.Destinations;
            if (index < 0 || index >= list.Count) return false;
            list.RemoveAt(index);
            // Shrinking Sources can leave the threshold above the new count, so clamp it back into
            // range.
            d.FullThreshold = Math.Max(1, Math.Min(d.FullThreshold, d.Sources.Count));
            return true;
        }

        internal bool Complete(out string reason)
        {
            reason = "";
            // && binds tighter than ||, so Fail runs only when a check fails, setting reason and
            // returning false.
            return Valid() && Step == SetupStep.DepotB && Length >= 3
                || Fail(out reason, "Record and finish a valid journey first.");
        }

        /// <summary>
        /// Carries chest assignments and Wait over from an older route, matching ends by their
        /// structure chest rather than by letter. Hold and FullThreshold reset. PickUp follows the
        /// first matched end, so if the old pickup chest is now at B, PickUp becomes 1. OneWay then
        /// trims lists that conflict with that direction, and everything is cleared if the result
        /// is still invalid.
        /// </summary>
        internal void Keep(SerpentRoute old)
        {
            PickUp = 0;
            bool pickUpKnown = false;
            for (int depot = 0; depot < 2; depot++)
            {
                Depot end = depot == 0 ? A : B;
                Depot previous = old == null || end.Structure == null ? null
                    : new[] { old.A, old.B }.FirstOrDefault(d => d.Structure != null && d.Structure.Chest == end.Structure.Chest);
                end.Sources.Clear(); end.Destinations.Clear(); end.Hold = false; end.FullThreshold = 1; end.Wait = true;
                if (previous != null)
                {
                    end.Sources.AddRange(previous.Sources.Select(CopyLink));
                    end.Destinations.AddRange(previous.Destinations.Select(CopyLink));
                    end.Wait = previous.Wait;
                    if (!pickUpKnown) { PickUp = previous == old.PickUpDepot ? depot : 1 - depot; pickUpKnown = true; }
                }
            }
            OneWay();
            if (!Valid()) { foreach (Depot d in new[] { A, B }) { d.Sources.Clear(); d.Destinations.Clear(); } }
        }

        /// <summary>
        /// Swapping both depots' lists keeps the one-way rule, because the old pickup depot had
        /// only sources and those become destinations.
        /// </summary>
        internal void Reverse()
        {
            PickUp = 1 - PickUp;
            foreach (Depot d in new[] { A, B })
            {
                List<FarmStorageState.Link> old = d.Sources.ToList();
                d.Sources.Clear(); d.Sources.AddRange(d.Destinations);
                d.Destinations.Clear(); d.Destinations.AddRange(old);
                d.FullThreshold = 1;
            }
        }

        /// <summary>
        /// Enforces that the pickup depot has no destinations and the drop-off depot has no
        /// sources, then clamps each threshold into range.
        /// </summary>
        void OneWay()
        {
            PickUpDepot.Destinations.Clear(); DropOffDepot.Sources.Clear();
            foreach (Depot d in new[] { A, B }) d.FullThreshold = Math.Max(1, Math.Min(d.FullThreshold, d.Sources.Count));
        }

        /// <summary>
        /// Depots and links are copied per field, so changes to the clone's lists do not reach this
        /// route.
        /// </summary>
        internal SerpentRoute Clone()
        {
            var r = new SerpentRoute { A = CopyDepot(A), B = CopyDepot(B), PickUp = PickUp, Length = Length, Step = Step, LastSample = LastSample, Editor = Editor };
            r.Points.AddRange(Points);
            return r;
        }

        static Depot CopyDepot(Depot depot)
        {
            var d = new Depot { Anchor = depot.Anchor, Structure = depot.Structure == null ? null : CopyLink(depot.Structure), FullThreshold = depot.FullThreshold, Wait = depot.Wait, Hold = depot.Hold };
            foreach (FarmStorageState.Link l in depot.Sources) d.Sources.Add(CopyLink(l));
            foreach (FarmStorageState.Link l in depot.Destinations) d.Destinations.Add(CopyLink(l));
            return d;
        }

        static FarmStorageState.Link CopyLink(FarmStorageState.Link link)
        {
            return new FarmStorageState.Link { Chest = link.Chest, Hint = link.Hint, Position = link.Position, Player = link.Player, Prefab = link.Prefab };
        }

        internal bool Valid()
        {
            // Structural checks: counts, finite length within the legacy cap, valid depots, and
            // the one-way split between the pickup and drop-off depots.
            if (A == null || B == null || Editor == 0 || !Time(LastSample) || Step < SetupStep.DepotA || Step > SetupStep.DepotB
                || Points.Count == 0 || Points.Count > MaxPoints || double.IsNaN(Length) || double.IsInfinity(Length)
                || Length < 0 || Length > LegacyMaxLength || !ValidDepot(A) || !ValidDepot(B) || PickUp < 0 || PickUp > 1
                || PickUpDepot.Destinations.Count != 0 || DropOffDepot.Sources.Count != 0) return false;
            // Any chest listed both as a source and as a destination makes the route invalid.
            HashSet<Guid> source = new HashSet<Guid>();
            foreach (Depot d in new[] { A, B }) foreach (FarmStorageState.Link l in d.Sources) source.Add(l.Chest);
            foreach (Depot d in new[] { A, B }) foreach (FarmStorageState.Link l in d.Destinations) if (source.Contains(l.Chest)) return false;
            double measured = 0;
            for (int i = 0; i < Points.Count; i++)
            {
                if (!Point(Points[i])) return false;
                if (i > 0) measured += Distance(Points[i - 1], Points[i]);
            }
            // Stored Length must match the recomputed path within 1 mm, the path must start at
            // A.Anchor, and a DepotB route must end at B.Anchor.
            return Math.Abs(measured - Length) < .001 && Distance(Points[0], A.Anchor) < .001
                && (Step != SetupStep.DepotA || (Points.Count == 1 && Length == 0))
                && (Step != SetupStep.DepotB || (Points.Count >= 2 && Distance(Points[Points.Count - 1], B.Anchor) < .001));
        }

        static bool ValidDepot(Depot d)
        {
            // A depot structure must sit at its anchor: squared distance 0.001 is about 3 cm. Each
            // list must hold unique chests within DepotRadius.
            if (!Point(d.Anchor) || d.FullThreshold < 1 || d.FullThreshold > Math.Max(1, d.Sources.Count)
                || d.Sources.Count > MaxLinks || d.Destinations.Count > MaxLinks) return false;
            if (d.Structure != null && (!ValidLink(d.Structure) || (d.Structure.Position - d.Anchor).sqrMagnitude > 0.001f)) return false;
            foreach (List<FarmStorageState.Link> list in new[] { d.Sources, d.Destinations })
            {
                HashSet<Guid> ids = new HashSet<Guid>();
                foreach (FarmStorageState.Link l in list)
                    if (!ValidLink(l) || !ids.Add(l.Chest) || (l.Position - d.Anchor).sqrMagnitude > DepotRadius * DepotRadius)
                        return false;
            }
            return true;
        }

        static bool ValidLink(FarmStorageState.Link l)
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
        /// Horizontal distance only; y is ignored, so (0,5,0) to (3,0,4) is 5.
        /// </summary>
        internal static double Distance(Vector3 a, Vector3 b)
        {
            double x = a.x - (double)b.x, z = a.z - (double)b.z;
            return Math.Sqrt(x * x + z * z);
        }

        static bool Fail(out string reason, string message)
        {
            reason = message;
            return false;
        }

        /// <summary>
        /// Length is not written; Read recomputes it from the points.
        /// </summary>
        internal void Write(ZPackage p)
        {
            WriteDepot(p, A); WriteDepot(p, B);
            p.Write((int)Step); p.Write(LastSample); p.Write(Editor);
            p.Write(Points.Count); foreach (Vector3 v in Points) p.Write(v);
            p.Write(PickUp);
        }

        /// <summary>
        /// Schema 2 is the default; Hold arrives with schema 4, PickUp with 5, and the structure
        /// flag with 2.
        /// </summary>
        internal static SerpentRoute Read(ZPackage p, int schema = 2)
        {
            var r = new SerpentRoute { A = ReadDepot(p, schema), B = ReadDepot(p, schema) };
            r.Step = (SetupStep)p.ReadInt(); r.LastSample = p.ReadLong(); r.Editor = p.ReadLong();
            int count = p.ReadInt();
            // Needs at least one point and no more than the remaining bytes can hold at 12 bytes
            // per point, so a corrupt count cannot drive the loop.
            if (count < 1 || count > MaxPoints || count > (p.Size() - p.GetPos()) / 12)
                throw new InvalidDataException("Invalid route sample count");
            for (int i = 0; i < count; i++)
            {
                Vector3 point = p.ReadVector3();
                if (i > 0) r.Length += Distance(r.Points[i - 1], point);
                r.Points.Add(point);
            }
            if (schema >= 5)
                r.PickUp = p.ReadInt();
            else
            {
                // Older data has no PickUp: use A unless only B has sources, then let OneWay drop
                // lists that conflict.
                r.PickUp = r.A.Sources.Count > 0 || r.B.Sources.Count == 0 ? 0 : 1;
                r.OneWay();
            }
            if (!r.Valid()) throw new InvalidDataException("Invalid serpent route");
            return r;
        }

        static void WriteDepot(ZPackage p, Depot d)
        {
            p.Write(d.Anchor); p.Write(d.FullThreshold); p.Write(d.Wait); p.Write(d.Hold);
            p.Write(d.Structure != null);
            if (d.Structure != null) HaulerState.WriteLink(p, d.Structure);
            foreach (List<FarmStorageState.Link> list in new[] { d.Sources, d.Destinations })
            {
                p.Write(list.Count);
                foreach (FarmStorageState.Link l in list) HaulerState.WriteLink(p, l);
            }
        }

        static Depot ReadDepot(ZPackage p, int schema)
        {
            // Link counts over MaxLinks throw at once instead of reading further.
            var d = new Depot { Anchor = p.ReadVector3(), FullThreshold = p.ReadInt(), Wait = p.ReadBool() };
            if (schema >= 4) d.Hold = p.ReadBool();
            if (schema >= 2 && p.ReadBool()) d.Structure = HaulerState.ReadLink(p);
            foreach (List<FarmStorageState.Link> list in new[] { d.Sources, d.Destinations })
            {
                int n = p.ReadInt();
                if (n < 0 || n > MaxLinks) throw new InvalidDataException("Invalid depot link count");
                for (int i = 0; i < n; i++) list.Add(HaulerState.ReadLink(p));
            }
            return d;
        }
    }
}
