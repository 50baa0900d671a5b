/*
 * Keeps a small versioned list of section claims as a byte array on the deposit's ZDO under Key.
 * TryClaim and Release read that list, change it and write it back, and they act only when the
 * local peer owns the deposit ZDO. Read turns any payload whose version, count, field ranges or
 * length differ from what Write produces into an empty list. Free answers whether a section is
 * open to a worker from a list that has already been read, without touching the ZDO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Mining
{
    /// <summary>Claims on the sections of a deposit, so two workers mining beside each
    /// other never work the same section at once. Each claim lapses at its own time and
    /// is removed when its worker releases it.</summary>
    internal static class MiningReservation
    {
        /// <summary>
        /// ZDO byte-array key that holds the serialized claim list.
        /// </summary>
        internal const string Key = "rb_mining_sections";
        /// <summary>
        /// Cap on stored claims: Read treats a larger count as invalid, and TryClaim refuses a new
        /// claim once the list holds this many.
        /// </summary>
        internal const int MaxEntries = 64;

        /// <summary>
        /// One claim: the section index, the claiming worker, and the time in ticks, compared with
        /// ZNet time, after which the claim stops counting.
        /// </summary>
        internal sealed class Entry
        {
            internal int Section;
            internal Guid Worker;
            internal long Until;
        }

        internal static byte[] Write(IList<Entry> entries)
        {
            ZPackage p = new ZPackage();
            // Format version 1; Read returns an empty list for any other leading int.
            p.Write(1);
            p.Write(entries.Count);
            foreach (Entry e in entries)
            {
                p.Write(e.Section);
                HaulerState.WriteGuid(p, e.Worker);
                p.Write(e.Until);
            }
            return p.GetArray();
        }

        internal static List<Entry> Read(byte[] bytes)
        {
            List<Entry> values = new List<Entry>();
            if (bytes == null || bytes.Length == 0) return values;
            // Cheap size bounds before parsing: a payload too short for the header, or longer than
            // the largest allowed list at 32 bytes per entry, is read as no claims.
            if (bytes.Length < 8 || bytes.Length > 8 + MaxEntries * 32) return values;
            try
            {
                ZPackage p = new ZPackage(bytes);
                if (p.ReadInt() != 1) return values;
                int c = p.ReadInt();
                if (c < 0 || c > MaxEntries) return values;
                List<Entry> read = new List<Entry>();
                for (int i = 0; i < c; i++)
                {
                    Entry e = new Entry { Section = p.ReadInt(), Worker = HaulerState.ReadGuid(p), Until = p.ReadLong() };
                    // One bad entry discards the whole list instead of keeping the entries read so
                    // far.
                    if (e.Section < 0 || e.Worker == Guid.Empty || e.Until < 0
                            || e.Until > DateTime.MaxValue.Ticks) return values;
                    read.Add(e);
                }
                // Trailing bytes also void the list, so only an exact round trip of Write is
                // accepted.
                return p.GetPos() == p.Size() ? read : values;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException
                || ex is ArgumentException || ex is OverflowException) { return values; }
        }

        internal static List<Entry> Read(ZDO deposit)
        {
            return Read(deposit?.GetByteArray(Key));
        }

        /// <summary>
        /// True when no other worker holds an unexpired claim on the section. A null list counts as
        /// free, the worker's own claims never block it, and stored but lapsed claims fail the
        /// Until &gt; now test.
        /// </summary>
        internal static bool Free(IList<Entry> entries, int section, Guid worker, long now)
        {
            return entries == null || !entries.Any(e => e.Section == section && e.Worker != worker && e.Until > now);
        }

        /// <summary>
        /// Same test, but claims held by the second worker `also` are ignored as well.
        /// </summary>
        internal static bool Free(IList<Entry> entries, int section, Guid worker, long now, Guid also)
        {
            return entries == null || !entries.Any(e => e.Section == section
                && e.Worker != worker && e.Worker != also && e.Until > now);
        }

        internal static bool TryClaim(ZDO deposit, int section, Guid worker, long until)
        {
            // Only the deposit owner writes. Arguments outside the ranges Read accepts are
            // refused, so a claim written here always reads back.
            if (deposit == null || !ZNet.instance || deposit.GetOwner() != ZNet.GetUID()
                    || section < 0 || worker == Guid.Empty || until <= 0
                    || until > DateTime.MaxValue.Ticks) return false;
            long now = ZNet.instance.GetTime().Ticks;
            List<Entry> values = Read(deposit);
            // Lapsed claims are dropped first, so they neither block the section nor count toward
            // MaxEntries.
            values.RemoveAll(e => e.Until <= now);
            if (!Free(values, section, worker, now)) return false;
            // Our own claim that still holds for more than half the new span need not be rewritten.
            if (values.Any(e => e.Section == section && e.Worker == worker
                    && e.Until - now > (until - now) / 2)) return true;
            // Otherwise the worker's shorter claim is replaced. With now 100 and until 300, an own
            // claim ending at 250 was kept above, while one ending at 150 is removed here and
            // rewritten to end at 300.
            values.RemoveAll(e => e.Section == section && e.Worker == worker);
            // Checked after the removals, so a renewal that freed its own entry can still fit.
            if (values.Count >= MaxEntries) return false;
            values.Add(new Entry { Section = section, Worker = worker, Until = until });
            deposit.Set(Key, Write(values));
            return true;
        }

        internal static void Release(ZDO deposit, int section, Guid worker)
        {
            if (deposit == null || !ZNet.instance || deposit.GetOwner() != ZNet.GetUID()) return;
            List<Entry> values = Read(deposit);
            // Nothing is written when the worker held no claim on that section; lapsed claims of
            // other workers stay as stored.
            if (values.RemoveAll(e => e.Section == section && e.Worker == worker) == 0) return;
            // An empty list is stored as an empty array, which Read maps to no claims.
            deposit.Set(Key, values.Count == 0 ? Array.Empty<byte>() : Write(values));
        }
    }
}
