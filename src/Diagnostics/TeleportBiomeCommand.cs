using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>
    /// Teleports a character to the nearest dry land of a biome, for checking how content turned out in a specific biome without
    /// walking the world there.
    ///
    /// "Dry" means at least a metre above the water level, and in the Ashlands also clear of lava; Ocean asks for the opposite,
    /// water at least two metres deep.
    /// </summary>
    internal class TeleportBiomeCommand : ConsoleCommand
    {
        /// <summary>
        /// The names, matched after lowercasing and dropping separators: the game's biomes, with a few aliases.
        /// </summary>
        internal static readonly Dictionary<string, Heightmap.Biome> Biomes = new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal)
        {
            { "meadows", Heightmap.Biome.Meadows },
            { "blackforest", Heightmap.Biome.BlackForest },
            { "forest", Heightmap.Biome.BlackForest },
            { "swamp", Heightmap.Biome.Swamp },
            { "mountain", Heightmap.Biome.Mountain },
            { "mountains", Heightmap.Biome.Mountain },
            { "plains", Heightmap.Biome.Plains },
            { "mistlands", Heightmap.Biome.Mistlands },
            { "ashlands", Heightmap.Biome.AshLands },
            { "deepnorth", Heightmap.Biome.DeepNorth },
            { "ocean", Heightmap.Biome.Ocean }
        };

        /// <summary>
        /// The names listed in help and tab completion. The aliases in Biomes are accepted too but
        /// not shown.
        /// </summary>
        private static readonly string[] Shown = { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth", "ocean" };

        /// <summary>Spiral step in metres: small against biome blobs, cheap against the world.</summary>
        internal const float Step = 32f;
        /// <summary>How far above the water level a land point must be, in metres.</summary>
        private const float DryMargin = 1f;
        /// <summary>
        /// Depth below the water level, in metres, that an Ocean point needs.
        /// </summary>
        private const float OceanDepth = 2f;
        /// <summary>Largest tile mask accepted in the Ashlands, keeping lava out.</summary>
        private const float LavaMask = 0.1f;
        /// <summary>
        /// Height above the ground or water that the character is placed at, in metres.
        /// </summary>
        private const float LandingHeight = 1.5f;

        public override string Name => "rbtp";
        public override string Help => "Teleport to the nearest land of a biome: rbtp <" + string.Join("|", Shown) + ">.";
        public override bool IsCheat => true;
        public override bool IsNetwork => false;

        public override List<string> CommandOptionList() => new List<string>(Shown);

        public override void Run(string[] args, Terminal context)
        {
            Terminal terminal = context ?? Console.instance;
            if (!terminal) return;
            Player player = Player.m_localPlayer;
            if (!player) { Report(terminal, "rbtp: no local player yet. Load a world first."); return; }
            WorldGenerator world = WorldGenerator.instance;
            if (world == null || !ZoneSystem.instance) { Report(terminal, "rbtp: world is still loading."); return; }

            if (!Parse(args, out Heightmap.Biome biome))
            {
                Report(terminal, "rbtp: name a biome: " + string.Join(", ", Shown) + ".");
                return;
            }

            Vector3 here = player.transform.position;
            float water = ZoneSystem.instance.m_waterLevel;
            if (!Find(new Vector2(here.x, here.z), p => Suits(world, biome, water, p), out Vector2 best, out int samples))
            {
                Report(terminal, "rbtp: no " + Label(biome) + " land in this world (" + samples + " points searched).");
                return;
            }

            float distance = Vector2.Distance(new Vector2(here.x, here.z), best);
            // Within 16 m, half a step, the nearest match is practically the spot the player
            // already stands on.
            if (distance < 16f)
            {
                Report(terminal, "rbtp: you are already on " + Label(biome) + " land.");
                return;
            }

            float height = world.GetHeight(best.x, best.y);
            // Above sea level at least: a point is kept dry onshore, but the character still lands on ground, not in the surf.
            Vector3 place = new Vector3(best.x, Mathf.Max(height, water) + LandingHeight, best.y);
            if (!((Character)player).TeleportTo(place, player.transform.rotation, true))
            {
                Report(terminal, "rbtp: the game refused the teleport (one is already running, or the 2 s cooldown). Try again.");
                return;
            }
            Report(terminal, "rbtp: nearest " + Label(biome) + " land is " + distance.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + " m away at " + best.x.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ", " + best.y.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ". Teleporting.");
        }

        /// <summary>
        /// The requested biome, or nothing if the arguments name none of them. Case and separators are ignored, so "Deep North" and "deep_north" both work.
        /// </summary>
        internal static bool Parse(string[] args, out Heightmap.Biome biome)
        {
            // Zero means no biome is chosen when parsing fails.
            biome = 0;
            if (args == null || args.Length == 0) return false;
            // All arguments are joined, so "deep north" typed as two words becomes "deepnorth".
            string key = string.Concat(args).ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", "");
            return Biomes.TryGetValue(key, out biome);
        }

        /// <summary>
        /// The nearest point, at <see cref="Step"/> spacing out from the start, whose X and Z pass <paramref name="suits"/>.
        ///
        /// A spiral ring outward is safe to stop as soon as its inner side is already worse than the best found: the remaining
        /// rings only get further away. Ties go to the earlier, so the first hit on the ring is the one kept, which keeps the
        /// teleport deterministic rather than picking up float noise between the points.
        ///
        /// The rings reach from the start across the whole 10.5 km world radius.
        /// </summary>
        internal static bool Find(Vector2 start, Func<Vector2, bool> suits, out Vector2 best, out int samples)
        {
            Vector2 found = start;
            int tested = 0;
            float bestDistance = float.MaxValue;

            void Visit(int i, int j)
            {
                // The distance is measured on the grid: ring point (3, 4) lies 5 × 32 = 160 m
                // away.
                float distance = Mathf.Sqrt(i * i + j * j) * Step;
                // Points no nearer than the current best are skipped without calling suits. A tie
                // keeps the earlier hit.
                if (distance >= bestDistance) return;
                Vector2 p = new Vector2(start.x + i * Step, start.y + j * Step);
                // 1.1025e8 is 10500 squared, so points past a 10.5 km radius from the world centre
                // are never tested.
                if (p.sqrMagnitude > 1.1025e8f) return; // corner of the map, past the playable radius
                tested++;
                if (suits(p))
                {
                    found = p;
                    bestDistance = distance;
                }
            }

            // 10.5 km plus the start's distance from the centre is enough rings to reach the far
            // edge. Starting 2000 m out gives ceil(12500 / 32) = 391 rings.
            int maxRing = Mathf.CeilToInt((10500f + start.magnitude) / Step);
            Visit(0, 0);
            // Stops once a ring's nearest point, ring × Step, is no closer than the best found.
            // Points further in on outer rings cannot win.
            for (int ring = 1; ring <= maxRing && ring * Step < bestDistance; ring++)
            {
                for (int i = -ring; i <= ring; i++) { Visit(i, -ring); Visit(i, ring); }
                // The j range leaves out the corners, which the row loop above already visited.
                for (int j = 1 - ring; j < ring; j++) { Visit(-ring, j); Visit(ring, j); }
            }
            best = found;
            samples = tested;
            // Still float.MaxValue means no point passed, and best is then only the start.
            return bestDistance < float.MaxValue;
        }

        private static bool Suits(WorldGenerator world, Heightmap.Biome biome, float water, Vector2 p)
        {
            // The biome is checked first, so height is sampled only where the biome already
            // matches.
            if (world.GetBiome(p.x, p.y, 0.02f, false) != biome) return false;
            float height = world.GetHeight(p.x, p.y, out Color tile);
            if (biome == Heightmap.Biome.Ocean) return height < water - OceanDepth;
            if (height < water + DryMargin) return false;
            // The tile's alpha is used as the lava mask. Only Ashlands points are held to it.
            return biome != Heightmap.Biome.AshLands || tile.a < LavaMask;
        }

        private static string Label(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.DeepNorth: return "Deep North";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.BlackForest: return "Black Forest";
                default: return biome.ToString();
            }
        }

        private static void Report(Terminal context, string message)
        {
            context?.AddString(message);
            Jotunn.Logger.LogInfo(message);
        }
    }
}
