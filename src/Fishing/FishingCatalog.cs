using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Fishing
{
    // The fish and bait the fishing worker knows, and the survey of the water around a post.
    internal static class FishingCatalog
    {
        /// <summary>
        /// One fish the worker can catch, keyed by its item prefab name.
        /// </summary>
        internal sealed class Species
        {
            internal readonly string Prefab;
            internal readonly string Name;

            // Biomes this fish will take the bait in (Heightmap.Biome flags).
            internal readonly int Biomes;

            // Shallowest water this fish is caught in.
            internal readonly float MinDepth;

            // Chance in percent, per roll, that a caught fish gains a quality level.
            internal readonly int LevelUpPercent;

            /// <summary>
            /// levelUp defaults to 20 percent; the Ashlands and Deep North fish pass 15.
            /// </summary>
            internal Species(string prefab, string name, int biomes, float minDepth, int levelUp = 20)
            {
                Prefab = prefab;
                Name = name;
                Biomes = biomes;
                MinDepth = minDepth;
                LevelUpPercent = levelUp;
            }
        }

        /// <summary>
        /// One bait item and the fish prefabs it can bring up. The order of Fish sets the order
        /// Possible reports them in.
        /// </summary>
        internal sealed class Bait
        {
            internal readonly string Prefab;
            internal readonly string Name;

            // The fish this bait can bring up.
            internal readonly string[] Fish;

            internal Bait(string prefab, string name, params string[] fish)
            {
                Prefab = prefab;
                Name = name;
                Fish = fish;
            }
        }

        // Heightmap.Biome flag values.
        internal const int Meadows = 1;
        /// <summary>
        /// These are bit flags, so a species lists several biomes with | and Suits tests them with
        /// &amp;.
        /// </summary>
        internal const int Swamp = 2;
        internal const int Mountain = 4;
        internal const int BlackForest = 8;
        internal const int Plains = 16;
        internal const int AshLands = 32;
        internal const int DeepNorth = 64;
        internal const int Ocean = 256;
        internal const int Mistlands = 512;

        /// <summary>
        /// Find returns the first entry with a prefab name, so each prefab should appear once.
        /// </summary>
        internal static readonly Species[] Fish = new[]
        {
            new Species("Fish1", "Perch", Meadows | BlackForest | Plains, 1.5f),
            new Species("Fish2", "Pike", Meadows | BlackForest | Plains, 2.0f),
            new Species("Fish3", "Tuna", Ocean, 4.0f),
            new Species("Fish5", "Trollfish", BlackForest, 1.5f),
            new Species("Fish6", "Giant herring", Swamp, 1.5f),
            new Species("Fish7", "Grouper", Plains, 1.5f),
            new Species("Fish8", "Coral cod", Ocean, 1.5f),
            new Species("Fish9", "Anglerfish", Mistlands, 1.5f),
            new Species("Fish12", "Pufferfish", Ocean | Mistlands, 1.5f),
            new Species("Fish11", "Magmafish", AshLands, 1.5f, 15),
            new Species("Fish10", "Northern salmon", DeepNorth, 1.5f, 15)
        };

        internal static readonly Bait[] Baits = new[]
        {
            new Bait("FishingBait", "Fishing bait", "Fish1", "Fish2"),
            new Bait("FishingBaitForest", "Mossy fishing bait", "Fish5"),
            new Bait("FishingBaitSwamp", "Sticky fishing bait", "Fish6"),
            new Bait("FishingBaitPlains", "Stingy fishing bait", "Fish7"),
            new Bait("FishingBaitOcean", "Heavy fishing bait", "Fish3", "Fish8"),
            new Bait("FishingBaitMistlands", "Misty fishing bait", "Fish12", "Fish9"),
            new Bait("FishingBaitAshlands", "Hot fishing bait", "Fish11"),
            new Bait("FishingBaitDeepNorth", "Frosty fishing bait", "Fish10"),
            new Bait("FishingBaitCave", "Cold fishing bait", "Fish2")
        };

        internal static Species Find(string prefab)
        {
            return Fish.FirstOrDefault(f => f.Prefab == prefab);
        }

        internal static Bait BaitOf(string prefab)
        {
            return Baits.FirstOrDefault(b => b.Prefab == prefab);
        }

        internal static string Name(string prefab)
        {
            // Falls back to the prefab name itself when it is neither a known fish nor a known
            // bait.
            return Find(prefab)?.Name ?? BaitOf(prefab)?.Name ?? prefab;
        }

        internal static bool IsBait(ItemDrop.ItemData item)
        {
            // Empty stacks and items with no drop prefab are never treated as bait.
            return item != null && item.m_stack > 0 && item.m_dropPrefab && BaitOf(item.m_dropPrefab.name) != null;
        }

        internal static bool IsFish(ItemDrop.ItemData item)
        {
            return item != null && item.m_stack > 0 && item.m_dropPrefab && Find(item.m_dropPrefab.name) != null;
        }

        // Quality starts at one and climbs while each roll lands within the fish's level-up
        // chance, up to five.
        internal static int Quality(Species fish, Func<float> random)
        {
            int q = 1;
            // Each roll passes with a chance of LevelUpPercent percent. At 20 percent, quality 2
            // or better comes about one time in five and quality 3 or better about one in
            // twenty-five (0.2 × 0.2). The loop stops at 5 whatever the rolls.
            while (q < 5 && random() * 100f <= fish.LevelUpPercent)
            {
                q++;
            }
            return q;
        }

        internal static string Stars(int quality)
        {
            // Quality 1 gets no suffix.
            return quality > 1 ? " (" + quality + "★)" : "";
        }

        // ---- scouting ----

        internal const int MaxQuality = 5;
        /// <summary>
        /// Water height used when no ZoneSystem is loaded.
        /// </summary>
        internal const float WaterLevel = 30f;
        internal const int MaxSamples = 600;
        internal const string NothingStart = "Bait suits no water in range: ";
        internal const string NoBait = "No bait in the linked chests — put some in";
        internal const float CacheSeconds = 60f;

        private sealed class Cached
        {
            internal Vector3 Anchor;
            internal float Radius;
            internal float At;
            internal List<Water> Waters;
        }

        /// <summary>
        /// Keyed by the post's ZDO id, so each post keeps at most one survey.
        /// </summary>
        private static readonly Dictionary<ZDOID, Cached> cache = new Dictionary<ZDOID, Cached>();

        // One sampled water cell: its point on the surface, its depth and its biome flags.
        internal sealed class Water
        {
            internal Vector3 Point;
            internal float Depth;
            internal int Biome;
        }

        // Grid spacing for a radius: a twelve-and-a-half part of it, never under 3 m.
        internal static float Step(float radius)
        {
            // A 50 m radius gives a 4 m step. A 20 m radius would give 1.6 m, so the 3 m floor
            // applies.
            return Mathf.Max(3f, radius / 12.5f);
        }

        // Every grid cell inside the radius lying at least 1.5 m below the water level, up to
        // MaxSamples of them. height and biome are passed in so the survey needs no world.
        internal static List<Water> Survey(Vector3 anchor, float radius, Func<float, float, float> height, Func<float, float, int> biome, float waterLevel)
        {
            var waters = new List<Water>();
            float step = Step(radius);
            // A 50 m radius gives reach 13 (12.5 rounded up), a 27 × 27 grid before the circle
            // test.
            int reach = Mathf.CeilToInt(radius / step);
            for (int x = -reach; x <= reach; x++)
            {
                for (int z = -reach; z <= reach; z++)
                {
                    float px = anchor.x + x * step;
                    float pz = anchor.z + z * step;
                    // x * step is the offset from the anchor, so this drops corners of the square
                    // beyond the radius.
                    if ((px - anchor.x) * (px - anchor.x) + (pz - anchor.z) * (pz - anchor.z) > radius * radius)
                    {
                        continue;
                    }
                    // Depth is measured down from the water level, so dry land gives a negative
                    // depth.
                    float depth = waterLevel - height(px, pz);
                    // Because of this cut, a fish with MinDepth 1.5 matches every surveyed cell on
                    // depth. Only a deeper minimum, such as 4 m, filters further.
                    if (depth < 1.5f)
                    {
                        continue;
                    }
                    // The point is set at the water surface, not the bed.
                    waters.Add(new Water { Point = new Vector3(px, waterLevel, pz), Depth = depth, Biome = biome(px, pz) });
                    // Cells are visited from the lowest x up, so once the cap is reached the
                    // high-x side of a large circle is left out.
                    if (waters.Count >= MaxSamples)
                    {
                        return waters;
                    }
                }
            }
            return waters;
        }

        // A fish takes a bait only where its biome matches and the water is deep enough.
        internal static bool Suits(Species fish, Water water)
        {
            // Matches when the fish and the cell share any biome bit. A null cell never suits.
            return water != null && water.Depth >= fish.MinDepth && (fish.Biomes & water.Biome) != 0;
        }

        // Every fish the bait might bring up in this water, in the bait's own order.
        internal static List<Species> Possible(IList<Water> waters, Bait bait)
        {
            var possible = new List<Species>();
            if (bait == null || waters == null)
            {
                return possible;
            }
            foreach (string prefab in bait.Fish)
            {
                Species fish = Find(prefab);
                // Bait entries with no species in Fish are skipped.
                if (fish != null && waters.Any(w => Suits(fish, w)))
                {
                    possible.Add(fish);
                }
            }
            return possible;
        }

        // A random cell where this fish bites, or null if there is none.
        internal static Water Spot(IList<Water> waters, Species fish, Func<float> random)
        {
            // Expects a non-null list.
            var suiting = waters.Where(w => Suits(fish, w)).ToList();
            // The clamp keeps the index in range if random() returns 1: with 4 cells, 1 × 4 = 4 is
            // clamped to 3.
            return suiting.Count > 0 ? suiting[Mathf.Clamp((int)(random() * suiting.Count), 0, suiting.Count - 1)] : null;
        }

        // The bait's fish that suit this one cell.
        internal static List<Species> At(Water water, Bait bait)
        {
            // A null bait yields an empty list.
            return bait == null ? new List<Species>() : bait.Fish.Select(Find).Where(f => f != null && Suits(f, water)).ToList();
        }

        // The message for a bait that suits no water in range.
        internal static string Nothing(Bait bait)
        {
            // For the heavy bait this reads "Bait suits no water in range: Tuna or Coral cod
            // (Heavy fishing bait)". bait must not be null.
            return NothingStart + string.Join(" or ", bait.Fish.Select(Name).ToArray()) + " (" + bait.Name + ")";
        }

        // A summary of what each bait can catch in this water.
        internal static string Describe(IList<Water> waters)
        {
            var lines = new List<string>();
            foreach (Bait bait in Baits)
            {
                // The cave bait is left out of the summary.
                if (bait.Prefab == "FishingBaitCave")
                {
                    continue;
                }
                List<Species> possible = Possible(waters, bait);
                // Baits that catch nothing here get no line, and an empty string is returned when
                // none do.
                if (possible.Count > 0)
                {
                    lines.Add(string.Join(", ", possible.Select(f => f.Name).ToArray()) + " (" + bait.Name + ")");
                }
            }
            return string.Join(" · ", lines.ToArray());
        }

        // The water around the post, cached per post while its position and radius hold,
        // for up to CacheSeconds.
        internal static List<Water> Waters(ZDO post)
        {
            // This empty result is not cached, so the survey is retried on the next call.
            if (post == null || WorldGenerator.instance == null)
            {
                return new List<Water>();
            }
            Vector3 anchor = post.GetPosition();
            float radius = FishingPost.Radius(post);
            Cached hit;
            // Any change in post position or radius misses the cache. Unscaled time keeps the 60 s
            // age independent of the time scale.
            if (cache.TryGetValue(post.m_uid, out hit) && hit.Anchor == anchor && hit.Radius == radius
                && Time.unscaledTime - hit.At < CacheSeconds)
            {
                // The cached list itself is returned, so a caller that changes it changes the
                // cache.
                return hit.Waters;
            }
            // Once as many posts are cached as DeepNorth's value (64), the whole cache is dropped,
            // not one entry.
            if (cache.Count >= DeepNorth)
            {
                cache.Clear();
            }
            float waterLevel = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : WaterLevel;
            var world = WorldGenerator.instance;
            var waters = Survey(anchor, radius,
                (x, z) => world.GetHeight(x, z),
                (x, z) => (int) world.GetBiome(x, z, 0.02f, false),
                waterLevel);
            // Empty surveys are cached too.
            cache[post.m_uid] = new Cached { Anchor = anchor, Radius = radius, At = Time.unscaledTime, Waters = waters };
            return waters;
        }

        internal static void Forget()
        {
            cache.Clear();
        }
    }
}
