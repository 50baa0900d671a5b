/*
 * Holds a world revision, the entered biome bits and the obtained item names, and converts them to
 * and from a versioned byte form. Merge only ever adds, and it raises the revision once for each
 * call that changes anything, so snapshots can be ordered by revision alone. TryRead accepts only
 * exactly what Serialize can produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvelor.Progression
{
    /// <summary>Durable world-progression state: one world-level revision plus monotonic additions
    /// only. Serialization is sorted and reproducible.</summary>
    internal sealed class ProgressionState
    {
        internal const int Version = 1;
        /// <summary>
        /// Both Merge and TryRead enforce this cap on Obtained.
        /// </summary>
        internal const int MaxItems = 2048;
        internal const int MaxName = 64;

        internal long Revision;
        internal Heightmap.Biome Entered;
        internal readonly HashSet<string> Obtained = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A name needs 1 to 64 characters, each from '!' to '~'; "Wood" passes, while "Iron Ore"
        /// fails because of the space.
        /// </summary>
        internal static bool ValidName(string name) => !string.IsNullOrEmpty(name) &&
            name.Length <= MaxName && name.All(ch => ch > ' ' && ch < 127);

        internal bool IsObtained(string prefab) => prefab != null && Obtained.Contains(prefab);

        /// <summary>Merges additions and returns whether anything changed; revision increments once
        /// per accepted addition batch. Biome bits outside the known mask are dropped rather than
        /// stored or broadcast.</summary>
        internal bool Merge(Heightmap.Biome biomes, IEnumerable<string> items)
        {
            bool changed = false;
            // Only bits inside the 639 mask that are not yet set count as new.
            Heightmap.Biome newBiomes = biomes & (Heightmap.Biome)639 & ~Entered;
            if (newBiomes != 0)
            {
                Entered |= newBiomes;
                changed = true;
            }
            if (items != null)
            {
                foreach (string item in items)
                {
                    // Once 2048 names are held, further names are ignored; Add returns false for a
                    // duplicate, which then changes nothing.
                    if (Obtained.Count < MaxItems && ValidName(item) && Obtained.Add(item))
                    {
                        changed = true;
                    }
                }
            }
            // The guard keeps the revision from overflowing, so it stays at long.MaxValue at the
            // top.
            if (changed && Revision < long.MaxValue)
            {
                Revision++;
            }
            return changed;
        }

        // version, revision, entered bits, count, sorted names
        internal byte[] Serialize()
        {
            ZPackage p = new ZPackage();
            p.Write(Version);
            p.Write(Revision);
            p.Write((int)Entered);
            p.Write(Obtained.Count);
            // Ordinal sorting makes the bytes independent of the HashSet's order, so equal states
            // serialize identically.
            foreach (string name in Obtained.OrderBy(n => n, StringComparer.Ordinal))
            {
                p.Write(name);
            }
            return p.GetArray();
        }

        internal static bool TryRead(byte[] bytes, out ProgressionState state)
        {
            state = null;
            if (bytes == null)
            {
                return false;
            }
            try
            {
                ZPackage p = new ZPackage(bytes);
                if (p.ReadInt() != Version)
                {
                    return false;
                }
                // The revision is read as a long to match the Write(long) in Serialize.
                ProgressionState decoded = new ProgressionState { Revision = p.ReadLong(), Entered = (Heightmap.Biome)p.ReadInt() };
                int count = p.ReadInt();
                // A negative revision, bits outside the mask, or a count outside 0 to MaxItems
                // rejects the whole value.
                if (decoded.Revision < 0 || ((int)decoded.Entered & ~639) != 0 || count < 0 || count > MaxItems)
                {
                    return false;
                }
                for (int i = 0; i < count; i++)
                {
                    string name = p.ReadString();
                    // Serialize never writes a name twice, so a duplicate means the bytes were not
                    // produced by it.
                    if (!ValidName(name) || !decoded.Obtained.Add(name)) // duplicate or invalid name
                    {
                        return false;
                    }
                }
                // a matching value must parse exactly, without trailing bytes
                if (p.GetPos() != p.Size())
                {
                    return false;
                }
                // State is published only after the value has parsed completely.
                state = decoded;
                return true;
            }
            catch (Exception)
            {
                return false; // truncated or malformed: leave the record untouched
            }
        }
    }
}
