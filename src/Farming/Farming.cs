/*
 * Keeps a per-post set of settings (a revision, a radius, a ceiling and a start and keep count for
 * each of seven named kinds: Boar, Wolf, Lox, Deer, Hen, Asksvin, Moose) and moves edits to it
 * between machines. FarmSettings checks the values, writes them as a fixed 92-byte version-8
 * payload and reads back that format plus seven older ones, normalizing old saves; its TryApply
 * gives each edit optimistic concurrency on Revision and replay detection on LastRequest.
 * FarmSettingsNetwork carries a request from the editing player to the server, which checks
 * identity, spacing and load and forwards it as an Execute message to whichever machine owns the
 * post. That machine applies and stores the edit and returns a Result, which the server checks
 * against its pending entry and relays to the requester, where it surfaces through the Completed
 * event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Farming
{
    /// <summary>
    /// Every field is readonly, so an edit always produces a new instance. The constructors check
    /// nothing; the parsing and reading factories hand out an instance only after IsValid has
    /// accepted it.
    /// </summary>
    internal sealed class FarmSettings
    {
        /// <summary>
        /// Leading int of every written payload; Read accepts this version only at PayloadLength
        /// bytes and, when not normalizing, rejects every lower version.
        /// </summary>
        internal const int SchemaVersion = 8;
        /// <summary>
        /// IsValid requires Ceiling to equal this exactly, so any other ceiling makes the settings
        /// invalid.
        /// </summary>
        internal const int PopulationLimit = 100;
        /// <summary>
        /// A saved ceiling of this value from version 4 or later is rewritten to PopulationLimit
        /// when Read normalizes.
        /// </summary>
        internal const int FormerPopulationLimit = 300;
        /// <summary>
        /// Upper bound for LoxStart in IsValid; the other start values are bounded by Ceiling
        /// instead.
        /// </summary>
        internal const int LoxLimit = 15;
        internal const int MinimumStart = 3;
        /// <summary>
        /// Size of a version-8 payload: 4 (version) + 8 (revision) + 4 (radius) + 3 × 4 (boar
        /// start, wolf start, ceiling) + 16 (request Guid) + 12 × 4 (the keeps and the later
        /// starts) = 92.
        /// </summary>
        internal const int PayloadLength = 92;
        /// <summary>
        /// Defaults passes this for both BoarStart and WolfStart.
        /// </summary>
        internal const int EggLayerStart = 12;
        internal const int EggLayerKeep = 4;
        internal const int MooseStartDefault = 5;
        internal const int MooseKeepDefault = 2;
        /// <summary>
        /// Version-1 size: version, revision, radius, boar start, old boar keep, wolf start, old
        /// wolf keep and ceiling, 36 bytes, with no request Guid.
        /// </summary>
        private const int LegacyPayloadLength = 36;
        /// <summary>
        /// Counter that TryApply raises by one for each accepted edit; a proposal must carry the
        /// revision it was based on.
        /// </summary>
        internal readonly long Revision;
        internal readonly float Radius;
        internal readonly int BoarStart;
        internal readonly int WolfStart;
        internal readonly int Ceiling;
        internal readonly int BoarKeep;
        internal readonly int WolfKeep;
        internal readonly int LoxStart;
        internal readonly int LoxKeep;
        internal readonly int DeerStart;
        internal readonly int DeerKeep;
        internal readonly int HenStart;
        internal readonly int HenKeep;
        internal readonly int AsksvinStart;
        internal readonly int AsksvinKeep;
        internal readonly int MooseStart;
        internal readonly int MooseKeep;
        /// <summary>
        /// Id of the request that produced this revision. A proposal must carry Guid.Empty here,
        /// since TryApply and AcceptRequest turn away any other value, so only TryApply stamps it.
        /// </summary>
        internal readonly Guid LastRequest;

        /// <summary>
        /// Shortest form; it fills DeerStart 5 and DeerKeep 2 and then, through the next overload,
        /// the Hen, Asksvin and Moose values.
        /// </summary>
        internal FarmSettings(long revision, float radius, int boarStart, int wolfStart, int ceiling,
                              Guid lastRequest = default(Guid), int boarKeep = 2, int wolfKeep = 2, int loxStart = 5, int loxKeep = 2)
            : this(revision, radius, boarStart, wolfStart, ceiling, lastRequest, boarKeep, wolfKeep,
                   loxStart, loxKeep, 5, 2)
        {
        }

        /// <summary>
        /// Fills HenStart 12, HenKeep 4, AsksvinStart 12, AsksvinKeep 4, MooseStart 5 and MooseKeep
        /// 2, the same literals Read uses for payloads older than version 8.
        /// </summary>
        internal FarmSettings(long revision, float radius, int boarStart, int wolfStart, int ceiling, Guid lastRequest,
                              int boarKeep, int wolfKeep, int loxStart, int loxKeep, int deerStart, int deerKeep)
            : this(revision, radius, boarStart, wolfStart, ceiling, lastRequest, boarKeep, wolfKeep, loxStart, loxKeep,
                   deerStart, deerKeep, 12, 4, 12, 4, 5, 2)
        {
        }

        /// <summary>
        /// Full constructor; it stores every argument as given, so callers run IsValid on the
        /// result.
        /// </summary>
        internal FarmSettings(
            long revision,
            float radius,
            int boarStart,
            int wolfStart,
            int ceiling,
            Guid lastRequest,
            int boarKeep,
            int wolfKeep,
            int loxStart,
            int loxKeep,
            int deerStart,
            int deerKeep,
            int henStart,
            int henKeep,
            int asksvinStart,
            int asksvinKeep,
            int mooseStart,
            int mooseKeep)
        {
            HenStart = henStart;
            HenKeep = henKeep;
            AsksvinStart = asksvinStart;
            AsksvinKeep = asksvinKeep;
            MooseStart = mooseStart;
            MooseKeep = mooseKeep;
            Revision = revision;
            Radius = radius;
            BoarStart = boarStart;
            WolfStart = wolfStart;
            Ceiling = ceiling;
            BoarKeep = boarKeep;
            WolfKeep = wolfKeep;
            LoxStart = loxStart;
            LoxKeep = loxKeep;
            DeerStart = deerStart;
            DeerKeep = deerKeep;
            LastRequest = lastRequest;
        }

        /// <summary>
        /// Revision 0, radius 20, BoarStart and WolfStart 12, ceiling 100, and through the
        /// constructor chain the default values for the rest; KeepTotal is 2+2+2+2+4+4+2 = 18,
        /// below the ceiling, so the result passes IsValid.
        /// </summary>
        internal static FarmSettings Defaults()
        {
            return new FarmSettings(0, 20.0f, EggLayerStart, EggLayerStart, PopulationLimit, Guid.Empty, 2, 2, 5, 2);
        }

        /// <summary>
        /// Every rule must hold: radius finite and within 5 to 40, each start at least 3 and
        /// greater than its keep, each keep non-negative, starts bounded by Ceiling (LoxStart by
        /// LoxLimit), Ceiling exactly PopulationLimit, and the keep total strictly below Ceiling.
        /// Revision only has to be non-negative and LastRequest is not checked. For example radius
        /// 4.9, or BoarStart 3 with BoarKeep 3, fails.
        /// </summary>
        internal bool IsValid()
        {
            return Revision >= 0 && !Single.IsNaN(Radius) && !Single.IsInfinity(Radius) &&
                   Radius >= 5 && Radius <= 40 && BoarStart >= 3 && BoarStart <= Ceiling &&
                   WolfStart >= 3 && WolfStart <= Ceiling && BoarKeep >= 0 && WolfKeep >= 0 &&
                   BoarStart > BoarKeep && WolfStart > WolfKeep && LoxStart >= 3 &&
                   LoxStart <= LoxLimit && LoxKeep >= 0 && LoxStart > LoxKeep &&
                   DeerStart >= 3 && DeerStart <= Ceiling && DeerKeep >= 0 && DeerStart > DeerKeep &&
                   HenStart >= 3 && HenStart <= Ceiling && HenKeep >= 0 && HenStart > HenKeep &&
                   AsksvinStart >= 3 && AsksvinStart <= Ceiling && AsksvinKeep >= 0 &&
                   AsksvinStart > AsksvinKeep && MooseStart >= 3 && MooseStart <= Ceiling &&
                   MooseKeep >= 0 && MooseStart > MooseKeep &&
                   Ceiling == PopulationLimit && KeepTotal < Ceiling;
        }

        /// <summary>
        /// Sum of all seven keep values; IsValid needs it strictly below Ceiling.
        /// </summary>
        internal int KeepTotal
        {
            get { return BoarKeep + WolfKeep + LoxKeep + DeerKeep + HenKeep + AsksvinKeep + MooseKeep; }
        }

        /// <summary>
        /// Lowers keeps in place one unit at a time, always from the largest entry (the first one
        /// on a tie), until their sum is below ceiling. Example with ceiling 100 and keeps {60, 45,
        /// 0, 0, 0, 0, 0}: the sum is 105, index 0 stays largest and drops six times, giving {54,
        /// 45, ...} with sum 99.
        /// </summary>
        internal static void TrimKeeps(int[] keeps, int ceiling)
        {
            while (keeps.Sum() >= ceiling)
            {
                int index = 0;
                for (int next = 1; next < keeps.Length; next++)
                    if (keeps[next] > keeps[index]) index = next;
                // Stops once the largest entry is zero or less, so this method never pushes a keep
                // below zero; the sum may then still be at or above ceiling, which IsValid later
                // rejects.
                if (keeps[index] <= 0) break;
                keeps[index]--;
            }
        }

        /// <summary>
        /// Throws for invalid settings, so every written payload passes IsValid. Fields go out in
        /// the version-8 order Read expects; BinaryWriter writes little-endian and the Guid as its
        /// raw 16 bytes without a length prefix, giving exactly PayloadLength bytes.
        /// </summary>
        internal byte[] Serialize()
        {
            if (!IsValid()) throw new InvalidOperationException("Invalid farm settings cannot be saved.");
            using (MemoryStream stream = new MemoryStream(PayloadLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(SchemaVersion);
                writer.Write(Revision);
                writer.Write(Radius);
                writer.Write(BoarStart);
                writer.Write(WolfStart);
                writer.Write(Ceiling);
                writer.Write(LastRequest.ToByteArray());
                writer.Write(BoarKeep);
                writer.Write(WolfKeep);
                writer.Write(LoxStart);
                writer.Write(LoxKeep);
                writer.Write(DeerStart);
                writer.Write(DeerKeep);
                writer.Write(HenStart);
                writer.Write(HenKeep);
                writer.Write(AsksvinStart);
                writer.Write(AsksvinKeep);
                writer.Write(MooseStart);
                writer.Write(MooseKeep);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Entry point for stored payloads: reads with normalization on, so older versions are
        /// upgraded instead of rejected.
        /// </summary>
        internal static bool TryDeserialize(byte[] payload, out FarmSettings settings)
        {
            return Read(payload, out settings, true);
        }

        /// <summary>
        /// With normalizeSaved false only a version-8 payload of PayloadLength bytes whose values
        /// already pass IsValid is accepted. With it true, older layouts are filled with defaults
        /// and out-of-range starts and keeps are pulled back into range before the final IsValid
        /// check. settings stays null on every failure.
        /// </summary>
        internal static bool Read(byte[] payload, out FarmSettings settings, bool normalizeSaved)
        {
            settings = null;
            // Quick size gate: 92 (v8), 68 (v7), 60 (v6), 52 (v2 and v5), 36 (v1) and 44 (v3 and
            // v4).
            if (payload == null || (payload.Length != PayloadLength && payload.Length != 68 &&
                                    payload.Length != 60 && payload.Length != 52 &&
                                    payload.Length != LegacyPayloadLength && payload.Length != 44)) return false;
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                int version = reader.ReadInt32();
                // Accepts only exact pairs: version 1 at 36 bytes, 2 at 52, 3 and 4 at 44, 5 at
                // 52, 6 at 60, 7 at 68 and 8 at 92. The same length can mean two layouts, so the
                // version decides how the rest is read.
                if (version != 1 || payload.Length != LegacyPayloadLength)
                    if (version != 2 || payload.Length != 52)
                        if (version != 3 || payload.Length != 44)
                            if (version != 4 || payload.Length != 44)
                                if (version != 5 || payload.Length != 52)
                                    if (version != 6 || payload.Length != 60)
                                        if (version != 7 || payload.Length != 68)
                                            if (version != SchemaVersion ||
                                                payload.Length != PayloadLength) return false;
                long revision = reader.ReadInt64();
                float radius = reader.ReadSingle();
                int boarStart = reader.ReadInt32();
                // Versions 1 and 2 store a keep right after each of these two starts; later
                // versions store keeps after the Guid.
                int oldBoarKeep = version < 3 ? reader.ReadInt32() : 0;
                int wolfStart = reader.ReadInt32();
                int oldWolfKeep = version < 3 ? reader.ReadInt32() : 0;
                // Old layouts must have keeps of at least 2 that sit below their starts. These
                // keeps are only checked: since the version is below 5, the result still uses keep
                // 2 for both.
                if (version < 3 && (oldBoarKeep < 2 || boarStart <= oldBoarKeep ||
                                    oldWolfKeep < 2 || wolfStart <= oldWolfKeep)) return false;
                int savedCeiling = reader.ReadInt32();
                // Callers that do not normalize, such as the network reader, accept only the
                // current schema.
                if (version < SchemaVersion && !normalizeSaved) return false;
                // Versions before 4 must carry ceiling 30, which becomes 100; from version 4 a
                // stored 300 becomes 100 when normalizing. Any other value passes through and
                // fails IsValid unless it is already 100.
                if (version < 4)
                {
                    if (!normalizeSaved || savedCeiling != 30) return false;
                    savedCeiling = PopulationLimit;
                }
                else if (normalizeSaved && savedCeiling == FormerPopulationLimit) savedCeiling = PopulationLimit;
                // Starts below 1 are refused even though normalization would have raised them to
                // 3.
                if (boarStart < 1 || wolfStart < 1) return false;
                // Normalizing clamps into 3..ceiling, e.g. a saved BoarStart of 250 with ceiling
                // 100 becomes 100 and a saved 2 becomes 3.
                int normalizedBoarStart = normalizeSaved ? Math.Max(3, Math.Min(boarStart, savedCeiling)) : boarStart;
                int normalizedWolfStart = normalizeSaved ? Math.Max(3, Math.Min(wolfStart, savedCeiling)) : wolfStart;
                // Version 1 has no request Guid; the others read 16 raw bytes here.
                Guid request = version == 1 ? Guid.Empty : new Guid(reader.ReadBytes(16));
                // Each later version appends more ints; fields a version lacks take these
                // defaults, matching the constructor chain.
                int savedBoarKeep = version >= 5 ? reader.ReadInt32() : 2;
                int savedWolfKeep = version >= 5 ? reader.ReadInt32() : 2;
                int savedLoxStart = version >= 6 ? reader.ReadInt32() : 5;
                int savedLoxKeep = version >= 6 ? reader.ReadInt32() : 2;
                int savedDeerStart = version >= 7 ? reader.ReadInt32() : 5;
                int savedDeerKeep = version >= 7 ? reader.ReadInt32() : 2;
                int savedHenStart = version >= 8 ? reader.ReadInt32() : 12;
                int savedHenKeep = version >= 8 ? reader.ReadInt32() : 4;
                int savedAsksvinStart = version >= 8 ? reader.ReadInt32() : 12;
                int savedAsksvinKeep = version >= 8 ? reader.ReadInt32() : 4;
                int savedMooseStart = version >= 8 ? reader.ReadInt32() : 5;
                int savedMooseKeep = version >= 8 ? reader.ReadInt32() : 2;
                // LoxStart is not clamped here, so a lox start outside 3..15 still fails IsValid.
                if (normalizeSaved)
                {
                    savedDeerStart = Math.Max(3, Math.Min(savedDeerStart, savedCeiling));
                    savedHenStart = Math.Max(3, Math.Min(savedHenStart, savedCeiling));
                    savedAsksvinStart = Math.Max(3, Math.Min(savedAsksvinStart, savedCeiling));
                    savedMooseStart = Math.Max(3, Math.Min(savedMooseStart, savedCeiling));
                    // Each keep is cut to one below its start so start > keep holds; LoxKeep is
                    // not cut here and relies on IsValid.
                    savedBoarKeep = Math.Min(savedBoarKeep, normalizedBoarStart - 1);
                    savedWolfKeep = Math.Min(savedWolfKeep, normalizedWolfStart - 1);
                    savedDeerKeep = Math.Min(savedDeerKeep, savedDeerStart - 1);
                    savedHenKeep = Math.Min(savedHenKeep, savedHenStart - 1);
                    savedAsksvinKeep = Math.Min(savedAsksvinKeep, savedAsksvinStart - 1);
                    savedMooseKeep = Math.Min(savedMooseKeep, savedMooseStart - 1);
                    // The order of this array must match the reassignments below it, since
                    // TrimKeeps works by index.
                    int[] savedKeeps = new[] { savedBoarKeep, savedWolfKeep, savedLoxKeep, savedDeerKeep,
                        savedHenKeep, savedAsksvinKeep, savedMooseKeep };
                    TrimKeeps(savedKeeps, savedCeiling);
                    savedBoarKeep = savedKeeps[0];
                    savedWolfKeep = savedKeeps[1];
                    savedLoxKeep = savedKeeps[2];
                    savedDeerKeep = savedKeeps[3];
                    savedHenKeep = savedKeeps[4];
                    savedAsksvinKeep = savedKeeps[5];
                    savedMooseKeep = savedKeeps[6];
                }
                FarmSettings candidate = new FarmSettings(revision, radius, normalizedBoarStart,
                                                          normalizedWolfStart, savedCeiling, request,
                                                          savedBoarKeep, savedWolfKeep, savedLoxStart,
                                                          savedLoxKeep, savedDeerStart, savedDeerKeep,
                                                          savedHenStart, savedHenKeep, savedAsksvinStart,
                                                          savedAsksvinKeep, savedMooseStart, savedMooseKeep);
                // Whatever normalization cannot fix, such as a radius outside 5..40 or NaN, still
                // fails here.
                if (!candidate.IsValid()) return false;
                settings = candidate;
                return true;
            }
        }

        /// <summary>
        /// Compares every value except Revision and LastRequest, so it tells whether two instances
        /// hold the same edit regardless of revision bookkeeping.
        /// </summary>
        internal bool SameValues(FarmSettings other)
        {
            return other != null && Radius == other.Radius && BoarStart == other.BoarStart &&
                   WolfStart == other.WolfStart && Ceiling == other.Ceiling && BoarKeep == other.BoarKeep &&
                   WolfKeep == other.WolfKeep && LoxStart == other.LoxStart &&
                   LoxKeep == other.LoxKeep && DeerStart == other.DeerStart && DeerKeep == other.DeerKeep && HenStart == other.HenStart &&
                   HenKeep == other.HenKeep && AsksvinStart == other.AsksvinStart && AsksvinKeep == other.AsksvinKeep && MooseStart == other.MooseStart && MooseKeep == other.MooseKeep;
        }

        /// <summary>
        /// Parses radius with the invariant culture, allowing only a sign and a decimal point, so
        /// no exponent, digit grouping or surrounding spaces. Every other value takes its default
        /// before validation.
        /// </summary>
        internal static bool TryParse(long revision, string radius, string boarStart, string wolfStart,
                                      out FarmSettings settings)
        {
            settings = null;
            float parsedRadius;
            int parsedBoarStart;
            int parsedWolfStart;
            if (!Single.TryParse(radius,
                                 NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                 CultureInfo.InvariantCulture,
                                 out parsedRadius) ||
                !Int32.TryParse(boarStart, NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out parsedBoarStart) ||
                !Int32.TryParse(wolfStart, NumberStyles.Integer, CultureInfo.InvariantCulture,
                                out parsedWolfStart)) return false;
            FarmSettings candidate = new FarmSettings(revision, parsedRadius, parsedBoarStart,
                                                      parsedWolfStart, PopulationLimit, Guid.Empty, 2, 2, 5, 2);
            if (!candidate.IsValid()) return false;
            settings = candidate;
            return true;
        }

        /// <summary>
        /// Builds on the three-field parse and adds the two keeps; the whole set is validated again
        /// because keeps can break start &gt; keep or the total rule.
        /// </summary>
        internal static bool TryParse(long revision, string radius, string boarStart, string wolfStart,
                                      string boarKeep, string wolfKeep, out FarmSettings settings)
        {
            settings = null;
            FarmSettings starts;
            int parsedBoarKeep;
            int parsedWolfKeep;
            if (!TryParse(revision, radius, boarStart, wolfStart, out starts) ||
                !Int32.TryParse(boarKeep, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedBoarKeep) ||
                !Int32.TryParse(wolfKeep, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedWolfKeep)) return false;
            FarmSettings candidate = new FarmSettings(revision, starts.Radius, starts.BoarStart, starts.WolfStart,
                                                      PopulationLimit, Guid.Empty, parsedBoarKeep,
                                                      parsedWolfKeep, 5, 2);
            if (!candidate.IsValid()) return false;
            settings = candidate;
            return true;
        }

        /// <summary>
        /// Adds LoxStart and LoxKeep to the result of the previous overload, then validates again.
        /// </summary>
        internal static bool TryParse(long revision, string radius, string boarStart, string wolfStart,
                                      string boarKeep, string wolfKeep, string loxStart, string loxKeep,
                                      out FarmSettings settings)
        {
            settings = null;
            FarmSettings withoutLox;
            int parsedLoxStart;
            int parsedLoxKeep;
            if (!TryParse(revision, radius, boarStart, wolfStart, boarKeep, wolfKeep, out withoutLox) ||
                !Int32.TryParse(loxStart, out parsedLoxStart) ||
                !Int32.TryParse(loxKeep, out parsedLoxKeep)) return false;
            FarmSettings candidate = new FarmSettings(revision, withoutLox.Radius, withoutLox.BoarStart,
                                                      withoutLox.WolfStart, PopulationLimit, Guid.Empty,
                                                      withoutLox.BoarKeep, withoutLox.WolfKeep,
                                                      parsedLoxStart, parsedLoxKeep);
            if (!candidate.IsValid()) return false;
            settings = candidate;
            return true;
        }

        /// <summary>
        /// Same layering with DeerStart and DeerKeep; Hen, Asksvin and Moose keep their constructor
        /// defaults.
        /// </summary>
        internal static bool TryParse(long revision, string radius, string boarStart, string wolfStart,
                                      string boarKeep, string wolfKeep, string loxStart, string loxKeep,
                                      string deerStart, string deerKeep, out FarmSettings settings)
        {
            settings = null;
            FarmSettings withoutDeer;
            int parsedDeerStart;
            int parsedDeerKeep;
            if (!TryParse(revision, radius, boarStart, wolfStart, boarKeep, wolfKeep, loxStart, loxKeep, out withoutDeer) ||
                !Int32.TryParse(deerStart, out parsedDeerStart) ||
                !Int32.TryParse(deerKeep, out parsedDeerKeep)) return false;
            FarmSettings candidate = new FarmSettings(revision, withoutDeer.Radius, withoutDeer.BoarStart,
                                                      withoutDeer.WolfStart, PopulationLimit, Guid.Empty,
                                                      withoutDeer.BoarKeep, withoutDeer.WolfKeep,
                                                      withoutDeer.LoxStart, withoutDeer.LoxKeep,
                                                      parsedDeerStart, parsedDeerKeep);
            if (!candidate.IsValid()) return false;
            settings = candidate;
            return true;
        }

        /// <summary>
        /// Parses all fourteen integers in one pass instead of chaining, so any unparsable text
        /// fails before construction. The order of texts maps straight to the constructor
        /// arguments, so both must change together.
        /// </summary>
        internal static bool TryParse(
            long revision,
            string radius,
            string boarStart,
            string wolfStart,
            string boarKeep,
            string wolfKeep,
            string loxStart,
            string loxKeep,
            string deerStart,
            string deerKeep,
            string henStart,
            string henKeep,
            string asksvinStart,
            string asksvinKeep,
            string mooseStart,
            string mooseKeep,
            out FarmSettings settings)
        {
            settings = null;
            float parsedRadius;
            // Holds the fourteen start and keep values in the order of texts below.
            int[] values = new int[14];
            if (!Single.TryParse(radius,
                                 NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                 CultureInfo.InvariantCulture,
                                 out parsedRadius)) return false;
            string[] texts = { boarStart, wolfStart, boarKeep, wolfKeep, loxStart, loxKeep,
                deerStart, deerKeep, henStart, henKeep, asksvinStart, asksvinKeep, mooseStart, mooseKeep };
            for (int index = 0; index < texts.Length; index++)
            {
                if (!Int32.TryParse(texts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[index])) return false;
            }
            // values[0] and [1] are the boar and wolf starts and [2] and [3] their keeps; from [4]
            // on they come as start/keep pairs.
            FarmSettings candidate = new FarmSettings(revision, parsedRadius, values[0], values[1],
                PopulationLimit, Guid.Empty, values[2], values[3], values[4], values[5],
                values[6], values[7], values[8], values[9], values[10], values[11],
                values[12], values[13]);
            if (!candidate.IsValid()) return false;
            settings = candidate;
            return true;
        }

        /// <summary>
        /// On success result is a new instance with Revision + 1 and LastRequest set to request; on
        /// failure result stays current, which callers return as the latest state. Example: current
        /// at revision 7 and a proposal at 7 with request R give revision 8 stamped R. Sending the
        /// same proposal with R again finds 8 == 7 + 1 and equal values, so it returns true with
        /// result still at revision 8.
        /// </summary>
        internal static bool TryApply(FarmSettings current, FarmSettings proposed, Guid request,
                                      out FarmSettings result)
        {
            result = current;
            // The request id must be set and the proposal must not carry its own, so LastRequest
            // is written only here.
            if (current == null || proposed == null || !current.IsValid() || !proposed.IsValid() ||
                request == Guid.Empty || proposed.LastRequest != Guid.Empty) return false;
            // Replay path: succeeds only if current is exactly what applying proposed produced,
            // and creates no new revision.
            if (current.LastRequest == request)
                return proposed.Revision < Int64.MaxValue && current.Revision == proposed.Revision + 1 &&
                       current.SameValues(proposed);
            // A proposal based on any other revision is a conflict, and Int64.MaxValue cannot be
            // raised further.
            if (current.Revision != proposed.Revision || current.Revision == Int64.MaxValue) return false;
            result = new FarmSettings(current.Revision + 1, proposed.Radius, proposed.BoarStart,
                                      proposed.WolfStart, proposed.Ceiling, request,
                                      proposed.BoarKeep, proposed.WolfKeep, proposed.LoxStart,
                                      proposed.LoxKeep, proposed.DeerStart, proposed.DeerKeep,
                                      proposed.HenStart, proposed.HenKeep, proposed.AsksvinStart,
                                      proposed.AsksvinKeep, proposed.MooseStart, proposed.MooseKeep);
            return true;
        }
    }

    /// <summary>
    /// Runs on every machine: the server routes requests, the machine owning a post executes them,
    /// and results come back through the server.
    /// </summary>
    internal sealed class FarmSettingsNetwork : MonoBehaviour
    {
        /// <summary>
        /// One RPC name carries all three message kinds; it is registered per peer connection.
        /// </summary>
        private const string RpcName = "Fenvelor.Settings.v2";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points to this object.
        /// </summary>
        internal static FarmSettingsNetwork Instance { get; private set; }
        private ZNet network;
        /// <summary>
        /// Connections on which the RPC handler is registered; Receive ignores packets from any
        /// other.
        /// </summary>
        private readonly HashSet<ZRpc> connections = new HashSet<ZRpc>();
        /// <summary>
        /// Per-connection unscaled time before which a further request from that connection is
        /// dropped.
        /// </summary>
        private readonly Dictionary<ZRpc, float> nextRequest = new Dictionary<ZRpc, float>();
        /// <summary>
        /// In-flight edits on the server keyed by request id; entries leave on a matching result,
        /// on expiry, or when connections are cleared.
        /// </summary>
        private readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
        /// <summary>
        /// Raised with request id, post, outcome and settings when a result reaches a client from
        /// the server, or on a host for its own requests.
        /// </summary>
        internal event Action<Guid, ZDOID, Outcome, FarmSettings> Completed;

        /// <summary>
        /// Starts the 0.5-second refresh; the first run happens immediately.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            InvokeRepeating("RefreshConnections", 0, .5f);
        }

        /// <summary>
        /// A new ZNet instance first drops every registration and pending entry, since the old
        /// connections belong to the previous instance. Newly ready peers get the handler, peers no
        /// longer ready are unregistered and lose their rate-limit entry, and expired pending
        /// entries are removed, which ends requests whose result never came.
        /// </summary>
        private void RefreshConnections()
        {
            if (network != ZNet.instance)
            {
                ClearConnections();
                network = ZNet.instance;
            }
            if (!network) return;
            HashSet<ZRpc> ready = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in network.GetPeers())
            {
                if (!peer.IsReady()) continue;
                ready.Add(peer.m_rpc);
                if (connections.Add(peer.m_rpc))
                    peer.m_rpc.Register<ZPackage>(RpcName, Receive);
            }
            // Iterates over a copy because entries are removed inside the loop.
            foreach (ZRpc connection in new List<ZRpc>(connections))
            {
                if (ready.Contains(connection)) continue;
                connection.Unregister(RpcName);
                connections.Remove(connection);
                nextRequest.Remove(connection);
            }
            // Same copy-then-remove pattern for expired pending entries.
            foreach (KeyValuePair<Guid, Pending> item in new List<KeyValuePair<Guid, Pending>>(pending))
                if (Time.unscaledTime >= item.Value.Expires) pending.Remove(item.Key);
        }

        /// <summary>
        /// Returns true once the request is dispatched, not once it is saved; the outcome arrives
        /// later through Completed. Refreshes first so a just-ready server connection is
        /// registered. On a host the request goes straight to AcceptRequest with a null sender,
        /// which stands for the local player.
        /// </summary>
        internal bool Submit(ZDOID post, Guid request, FarmSettings settings)
        {
            RefreshConnections();
            if (!network || !Player.m_localPlayer) return false;
            Message command = new Message { Kind = Kind.Request, Request = request,
                                             Post = post, Settings = settings };
            if (network.IsServer())
            {
                AcceptRequest(null, command);
                return true;
            }
            ZNetPeer server = network.GetServerPeer();
            // Fails if the server connection is not registered yet, since Receive only accepts
            // packets from registered connections.
            if (server == null || !connections.Contains(server.m_rpc)) return false;
            Send(server.m_rpc, command);
            return true;
        }

        /// <summary>
        /// The server takes Request and Result; a client takes Execute and Result only from the
        /// server peer. Any other combination, an unregistered sender or a malformed packet is
        /// dropped without reply.
        /// </summary>
        private void Receive(ZRpc sender, ZPackage package)
        {
            Message message;
            if (!network || !connections.Contains(sender) || !TryRead(package, out message)) return;
            if (network.IsServer())
            {
                if (message.Kind == Kind.Request) AcceptRequest(sender, message);
                else if (message.Kind == Kind.Result) AcceptResult(sender, message);
            }
            else if (network.GetServerPeer()?.m_rpc == sender)
            {
                // This client owns the post: it executes and sends the Result straight back to the
                // server.
                if (message.Kind == Kind.Execute) Send(sender, Execute(message));
                else if (message.Kind == Kind.Result) Completed?.Invoke(message.Request,
                                                                         message.Post, message.Outcome,
                                                                         message.Settings);
            }
        }

        /// <summary>
        /// Identity fields are always overwritten from the connection, or from the local player for
        /// a null sender, so a client cannot claim another peer, player id or character. Checks
        /// then run in order, ending in a reply of Unavailable or Overlap, or a silent drop. On
        /// passing, the message becomes an Execute, is held in pending for 10 seconds, and goes to
        /// the post's owner, or runs at once if the host owns it.
        /// </summary>
        private void AcceptRequest(ZRpc sender, Message message)
        {
            if (sender != null)
            {
                ZNetPeer peer = network.GetPeer(sender);
                if (peer == null || !peer.IsReady()) return;
                float now;
                // At most one request per connection every 0.25 seconds of unscaled time; extra
                // ones are dropped with no reply.
                if (nextRequest.TryGetValue(sender, out now) && Time.unscaledTime < now) return;
                nextRequest[sender] = Time.unscaledTime + .25f;
                message.Peer = peer.m_uid;
                message.Player = PeerIdentity.Player(peer);
                message.Character = peer.m_characterID;
            }
            else
            {
                Player player = Player.m_localPlayer;
                if (!player) return;
                message.Peer = ZNet.GetUID();
                message.Player = player.GetPlayerID();
                message.Character = player.GetZDOID();
            }
            // Dropped without reply, as is a request id already pending below.
            if (message.Request == Guid.Empty || message.Settings.LastRequest != Guid.Empty) return;
            ZDO post = ZDOMan.instance?.GetZDO(message.Post);
            ZDO character = ZDOMan.instance?.GetZDO(message.Character);
            // The post must be a live object of the farm post prefab, and the character must be
            // owned by the sending peer and belong to the claimed player id.
            if (post == null || post.GetPrefab() != "Fenvelor_FarmPost".GetStableHashCode() ||
                character == null || character.GetOwner() != message.Peer ||
                message.Player == 0 || character.GetLong(ZDOVars.s_playerID, 0) != message.Player)
            { Reply(sender, Result(message, Outcome.Unavailable, message.Settings)); return; }
            // Spacing is checked with the proposed radius before any pending state is created.
            if (PostSpacing.Blocked(post, message.Settings.Radius))
            { Reply(sender, Result(message, Outcome.Overlap, message.Settings)); return; }
            // A duplicate id gets no reply of its own; the original's result answers it.
            if (pending.ContainsKey(message.Request)) return;
            // Only one edit per post may be in flight; a second is turned away as Unavailable.
            foreach (Pending item in pending.Values)
            {
                if (item.Command.Post != message.Post) continue;
                Reply(sender, Result(message, Outcome.Unavailable, message.Settings));
                return;
            }
            // Caps the pending table at 128 entries.
            if (pending.Count >= 128)
            { Reply(sender, Result(message, Outcome.Unavailable, message.Settings)); return; }
            // Execution needs an owner that is this machine or a registered peer connection.
            long owner = post.GetOwner();
            ZRpc target = owner == ZNet.GetUID() ? null : network.GetPeer(owner)?.m_rpc;
            if (owner == 0 || (owner != ZNet.GetUID() && (target == null || !connections.Contains(target))))
            { Reply(sender, Result(message, Outcome.Unavailable, message.Settings)); return; }
            message.Kind = Kind.Execute;
            pending.Add(message.Request, new Pending { Command = message, Requester = sender,
                Executor = target, Expires = Time.unscaledTime + 10 });
            // A null Executor marks local execution; AcceptResult with a null sender matches it.
            if (target == null) AcceptResult(null, Execute(message));
            else Send(target, message);
        }

        /// <summary>
        /// Runs on the post's owner. The post must report IsOwner; the player must be alive, owned
        /// by the requesting peer, match its player id, stand within 6 units (36 is the squared
        /// distance) and pass HasAccess. Conflict and a failed write return the stored settings, so
        /// the requester sees the revision to build on.
        /// </summary>
        private Message Execute(Message command)
        {
            GameObject postObject = ZNetScene.instance?.FindInstance(command.Post);
            GameObject characterObject = ZNetScene.instance?.FindInstance(command.Character);
            FarmPost post = postObject ? postObject.GetComponent<FarmPost>() : null;
            Player player = characterObject ? characterObject.GetComponent<Player>() : null;
            if (!post || !post.IsOwner || !player || player.IsDead() || player.GetOwner() != command.Peer ||
                player.GetPlayerID() != command.Player)
                return Result(command, Outcome.Unavailable, command.Settings);
            if ((player.transform.position - post.transform.position).sqrMagnitude > 36.0f ||
                !HasAccess(post.transform.position, command.Player))
                return Result(command, Outcome.Denied, command.Settings);
            FarmSettings current = post.ReadSettings();
            if (current == null) return Result(command, Outcome.Unavailable, command.Settings);
            FarmSettings updated;
            if (!FarmSettings.TryApply(current, command.Settings, command.Request, out updated))
                return Result(command, Outcome.Conflict, current);
            if (!post.TryWriteSettings(updated)) return Result(command, Outcome.Unavailable, current);
            return Result(command, Outcome.Saved, updated);
        }

        /// <summary>
        /// Returns true when no enabled private area covers the position; otherwise true only if
        /// some covering area was created by or permits the player. One permitting area is enough
        /// even when other covering areas would deny.
        /// </summary>
        internal static bool HasAccess(Vector3 position, long player)
        {
            bool covered = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (!area || !area.IsEnabled() || !area.IsInside(position, 0)) continue;
                covered = true;
                if (area.m_piece.GetCreator() == player || area.IsPermitted(player)) return true;
            }
            return !covered;
        }

        /// <summary>
        /// The result must come from the recorded executor (null for the host) and name the same
        /// post. A Saved result must also show revision + 1, the request id in LastRequest and the
        /// requested values; otherwise it is dropped and the entry waits for expiry. Only then is
        /// the entry removed and the result relayed.
        /// </summary>
        private void AcceptResult(ZRpc sender, Message message)
        {
            Pending item;
            if (!pending.TryGetValue(message.Request, out item) ||
                item.Executor != sender || item.Command.Post != message.Post) return;
            if (message.Outcome == Outcome.Saved &&
                ((item.Command.Settings.Revision == Int64.MaxValue ||
                  message.Settings.Revision != item.Command.Settings.Revision + 1) ||
                 message.Settings.LastRequest != message.Request ||
                 !message.Settings.SameValues(item.Command.Settings)))
                return;
            pending.Remove(message.Request);
            Reply(item.Requester, message);
        }

        /// <summary>
        /// A null target is the local player, served through the event; a remote requester gets the
        /// packet only while its connection is still registered.
        /// </summary>
        private void Reply(ZRpc target, Message result)
        {
            if (target == null) Completed?.Invoke(result.Request, result.Post,
                                                   result.Outcome, result.Settings);
            else if (connections.Contains(target)) Send(target, result);
        }

        /// <summary>
        /// Copies request id and post and leaves Peer, Player and Character at their defaults.
        /// </summary>
        private static Message Result(Message request, Outcome outcome, FarmSettings settings)
        {
            return new Message { Kind = Kind.Result, Request = request.Request, Post = request.Post,
                                 Outcome = outcome, Settings = settings };
        }

        /// <summary>
        /// Skips a disconnected target; the message is then lost and any pending entry expires.
        /// </summary>
        private static void Send(ZRpc target, Message message)
        {
            if (!target.IsConnected()) return;
            target.Invoke(RpcName, CreatePackage(message));
        }

        /// <summary>
        /// Layout read back by TryRead: format 1, kind, request Guid, post, peer, player id,
        /// character, outcome and settings payload; TryRead expects an int length of 16 and 92
        /// before the two byte arrays. Serialize throws for invalid settings, so only valid
        /// settings can be sent.
        /// </summary>
        private static ZPackage CreatePackage(Message message)
        {
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write((int)message.Kind);
            package.Write(message.Request.ToByteArray());
            package.Write(message.Post);
            package.Write(message.Peer);
            package.Write(message.Player);
            package.Write(message.Character);
            package.Write((int)message.Outcome);
            package.Write(message.Settings.Serialize());
            return package;
        }

        /// <summary>
        /// Accepts only packets of at most 256 bytes in format 1, with kind 0–2, outcome 0–4, a
        /// 16-byte Guid, a 92-byte current-schema payload that passes IsValid, and no trailing
        /// bytes. Read errors of the two caught exception types return false.
        /// </summary>
        private static bool TryRead(ZPackage package, out Message message)
        {
            message = null;
            if (package == null || package.Size() > 256) return false;
            try
            {
                package.SetPos(0);
                if (package.ReadInt() != 1) return false;
                int kind = package.ReadInt();
                if (kind < 0 || kind > 2 || package.ReadInt() != 16) return false;
                Message candidate = new Message { Kind = (Kind)kind, Request = new Guid(package.ReadByteArray(16)),
                                                  Post = package.ReadZDOID(), Peer = package.ReadLong(),
                                                  Player = package.ReadLong(),
                                                  Character = package.ReadZDOID() };
                int outcome = package.ReadInt();
                if (outcome < 0 || outcome > 4 || package.ReadInt() != FarmSettings.PayloadLength) return false;
                candidate.Outcome = (Outcome)outcome;
                FarmSettings settings;
                if (!FarmSettings.Read(package.ReadByteArray(FarmSettings.PayloadLength), out settings, false) ||
                    package.GetPos() != package.Size()) return false;
                candidate.Settings = settings;
                message = candidate;
                return true;
            }
            catch (EndOfStreamException) { return false; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Unregisters the handler on every known connection and forgets rate limits and all
        /// pending edits.
        /// </summary>
        private void ClearConnections()
        {
            foreach (ZRpc connection in connections) connection.Unregister(RpcName);
            connections.Clear();
            nextRequest.Clear();
            pending.Clear();
        }

        /// <summary>
        /// Stops the refresh timer and clears registrations; Instance is reset only if no other
        /// component has replaced it.
        /// </summary>
        private void OnDestroy()
        {
            CancelInvoke();
            ClearConnections();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Numeric values travel on the wire; TryRead accepts 0 to 4, so a new member must extend
        /// that check.
        /// </summary>
        internal enum Outcome
        {
            Saved = 0,
            Conflict = 1,
            Unavailable = 2,
            Denied = 3,
            Overlap = 4
        }

        /// <summary>
        /// Wire values, accepted by TryRead from 0 to 2. Request goes requester to server, Execute
        /// server to owner, and Result back along that path.
        /// </summary>
        private enum Kind
        {
            Request = 0,
            Execute = 1,
            Result = 2
        }

        /// <summary>
        /// One message type for all kinds; on the server Peer, Player and Character come from the
        /// connection, not from the sender.
        /// </summary>
        private sealed class Message
        {
            internal Kind Kind;
            internal Guid Request;
            internal ZDOID Post;
            internal long Peer;
            internal long Player;
            internal ZDOID Character;
            internal Outcome Outcome;
            internal FarmSettings Settings;
        }

        /// <summary>
        /// Server record of an in-flight edit: the Execute message, who asked and who runs it (each
        /// null for the host), and the unscaled time after which RefreshConnections discards it.
        /// </summary>
        private sealed class Pending
        {
            internal Message Command;
            internal ZRpc Requester;
            internal ZRpc Executor;
            internal float Expires;
        }
    }
}
