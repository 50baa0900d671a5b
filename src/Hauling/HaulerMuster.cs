using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Hauling
{
    /// <summary>
    /// One farm's idle formation: each hauler holds a point on a
    /// ring around the muster point, in a fixed slot order, drifting
    /// inside it.
    /// </summary>
    internal static class HaulerMuster
    {
        internal const float AssembleSeconds = 60f;
        internal const float CallSeconds = 300f;
        internal const float Ring = 2.4f;
        internal const float Height = 2f;
        internal const float Arrive = 2.5f;

        internal static long AssembleTicks
        {
            get { return (long)(AssembleSeconds * TimeSpan.TicksPerSecond); }
        }

        internal static long CallTicks
        {
            get { return (long)(CallSeconds * TimeSpan.TicksPerSecond); }
        }

        /// <summary>The slot's point: the muster anchor, on the
        /// ring, raised to hover over it.</summary>
        internal static Vector3 Anchor(HaulerState s)
        {
            // Slots sit 60 degrees apart, so six slots fill the ring once; slot 6 lands on slot
            // 0's point.
            float angle = s.Slot * Mathf.PI / 3f;
            return s.MusterAt + new Vector3(
                Mathf.Cos(angle) * Ring,
                Height,
                Mathf.Sin(angle) * Ring);
        }

        internal static bool Arrived(HaulerState s, Vector3 position)
        {
            // Squared distances avoid a square root: arrived means within 2.5, that is squared
            // distance at most 6.25.
            return (position - Anchor(s)).sqrMagnitude <= Arrive * Arrive;
        }

        /// <summary>Where to stand while idle and arrived: the
        /// slot's point plus the FarmSpiritTravel drift, scaled down
        /// to a small patch of air and bobbing, phased by slot.</summary>
        internal static Vector3 IdleTarget(HaulerState s, double seconds)
        {
            Vector3 drift = FarmSpiritTravel.IdleTarget(Vector3.zero, 30f, seconds, s.Worker);
            // The drift is taken around the origin with radius 30, flattened, clamped to length 1
            // and halved, so the hauler wanders at most 0.5 from its slot.
            Vector3 planar = Vector3.ClampMagnitude(new Vector3(drift.x, 0, drift.z), 1f) * 0.5f;
            // Adding the slot to the phase keeps neighbouring haulers from bobbing in step; the
            // bob stays within ±0.12.
            float bob = 0.12f * Mathf.Sin((float)seconds * 1.7f + s.Slot);
            return Anchor(s) + planar + Vector3.up * bob;
        }

        /// <summary>
        /// Reach along chained hauler relay towers out from a point,
        /// breadth-first, bounded by range and by the number of
        /// standing points, collecting every hauler post within it.
        /// </summary>
        internal static List<ZDO> Reach(Vector3 point, Func<Vector3, IEnumerable<ZDO>> nearby)
        {
            // Relay towers are walked breadth-first: each relay found inside range adds its
            // position to standing, and the loop below later searches around it too.
            List<ZDO> relays = new List<ZDO>();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            HashSet<ZDOID> visited = new HashSet<ZDOID>();
            List<Vector3> standing = new List<Vector3> { point };

            int relayHash = StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerRelay");
            int postHash = StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost");
            for (int i = 0; i < standing.Count; i++)
            {
                foreach (var zdo in nearby(standing[i]).Where(z => z != null && z.IsValid())
                    .OrderBy(z => z.m_uid.ToString(), StringComparer.Ordinal))
                {
                    if (!HaulerState.Within(standing[i], zdo.GetPosition(), 200f))
                    {
                        continue;
                    }

                    int prefab = zdo.GetPrefab();
                    if (prefab == postHash)
                    {
                        // A post seen from two standing points is listed once.
                        if (seen.Add(zdo.m_uid))
                        {
                            relays.Add(zdo);
                        }
                    }
                    else if (prefab == relayHash
                        && standing.Count < 128
                        && visited.Add(zdo.m_uid))
                    {
                        standing.Add(zdo.GetPosition());
                    }
                }
            }

            return relays;
        }

        /// <summary>
        /// Whether a muster may be placed at a point: the point must
        /// be valid, and a hauler relay or post must stand within
        /// range of it.
        /// </summary>
        internal static bool Allowed(Vector3 point, Func<Vector3, IEnumerable<ZDO>> nearby)
        {
            if (!FarmCensus.Point(point).IsValid)
            {
                return false;
            }

            int relayHash = StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerRelay");
            int postHash = StringExtensionMethods.GetStableHashCode("Fenvelor_HaulerPost");
            foreach (var zdo in nearby(point))
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                int prefab = zdo.GetPrefab();
                if ((prefab == relayHash || prefab == postHash)
                    && HaulerState.Within(zdo.GetPosition(), point, 200f))
                {
                    return true;
                }
            }

            return false;
        }

        // --- The order's wire form: version, the point, the
        // mustered relay. ---

        internal static byte[] Pack(Vector3 at, ZDOID relay)
        {
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(at);
            package.Write(relay);
            return package.GetArray();
        }

        internal static bool TryRead(byte[] data, out Vector3 at, out ZDOID relay)
        {
            at = Vector3.zero;
            relay = ZDOID.None;
            // Byte counts outside 16..64 are rejected before any parsing.
            if (data == null || data.Length < 16 || data.Length > 64)
            {
                return false;
            }

            try
            {
                ZPackage package = new ZPackage(data);
                // Only wire version 1 is read; any other version is rejected.
                if (package.ReadInt() != 1)
                {
                    return false;
                }

                at = package.ReadVector3();
                relay = package.ReadZDOID();
                // Trailing bytes after the relay id, or a point that fails the farm census, reject
                // the whole order.
                return package.GetPos() == package.Size() && FarmCensus.Point(at).IsValid;
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is InvalidDataException)
            {
                return false;
            }
        }
    }
}
