/*
 * Decides which farm a tamed animal belongs to and tallies a farm's animals by species. Classify
 * maps a prefab name to an adult or baby kind, and returns None for untamed animals. Select picks
 * the nearest farm whose radius contains a point. FarmCounts.Add raises per-species adult and baby
 * counters, plus protected and named counters when HasProtectiveName finds a real name. IsValid
 * bounds the counters against a maximum, and Describe renders them as text.
 */
using System;
using System.Collections.Generic;

namespace Fenvelor.Farming
{
    internal static class FarmMembership
    {
        /// <summary>
        /// IsValid is false if any coordinate is NaN or infinite.
        /// </summary>
        internal struct Point
        {
            internal double X; internal double Y; internal double Z;
            internal Point(double x, double y, double z) { X = x; Y = y; Z = z; }
            internal bool IsValid => Finite(X) && Finite(Y) && Finite(Z);
        }

        /// <summary>
        /// Select considers a farm only if it has a non-empty Identity, a valid Position, and a
        /// finite Radius from 5 to 40.
        /// </summary>
        internal sealed class Farm
        {
            internal Guid Identity;
            internal Point Position;
            internal float Radius;
        }

        /// <summary>
        /// None marks an animal that is not counted; every species has one adult and one baby
        /// member.
        /// </summary>
        internal enum AnimalKind
        {
            None,
            BoarAdult,
            BoarBaby,
            WolfAdult,
            WolfBaby,
            LoxAdult,
            LoxBaby,
            DeerAdult,
            DeerBaby,
            HenAdult,
            HenBaby,
            AsksvinAdult,
            AsksvinBaby,
            MooseAdult,
            MooseBaby
        }

        /// <summary>
        /// True only when the trimmed name differs, ignoring case, from three things: the species
        /// word, "$enemy_" plus the lowercase species, and the localized name when one is given.
        /// For a boar, "Boar" and "$enemy_boar" give false, while "Snout" gives true.
        /// </summary>
        internal static bool HasProtectiveName(AnimalKind kind, string name, string localizedName = null)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string species = Species(kind);
            return !string.Equals(name.Trim(), species, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name.Trim(), "$enemy_" + species.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(localizedName) || !string.Equals(name.Trim(), localizedName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Wolf kinds and None both fall through to "Wolf".
        /// </summary>
        internal static string Species(AnimalKind kind) =>
            kind == AnimalKind.BoarAdult || kind == AnimalKind.BoarBaby ? "Boar"
            : kind == AnimalKind.LoxAdult || kind == AnimalKind.LoxBaby ? "Lox"
            : kind == AnimalKind.DeerAdult || kind == AnimalKind.DeerBaby ? "Deer"
            : kind == AnimalKind.HenAdult || kind == AnimalKind.HenBaby ? "Hen"
            : kind == AnimalKind.AsksvinAdult || kind == AnimalKind.AsksvinBaby ? "Asksvin"
            : kind == AnimalKind.MooseAdult || kind == AnimalKind.MooseBaby ? "Moose" : "Wolf";

        /// <summary>
        /// Maps a prefab hash to its adult kind only; any other hash, including baby prefabs, gives
        /// None.
        /// </summary>
        internal static AnimalKind AdultKind(int prefab) =>
            prefab == PrefabHashes.Boar ? AnimalKind.BoarAdult
            : prefab == PrefabHashes.Wolf ? AnimalKind.WolfAdult
            : prefab == PrefabHashes.Lox ? AnimalKind.LoxAdult
            : prefab == PrefabHashes.Deer ? AnimalKind.DeerAdult
            : prefab == PrefabHashes.Hen ? AnimalKind.HenAdult
            : prefab == PrefabHashes.Asksvin ? AnimalKind.AsksvinAdult
            : prefab == PrefabHashes.Moose ? AnimalKind.MooseAdult : AnimalKind.None;

        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Squared distance, compared against the squared radius so no square root is needed.
        /// </summary>
        internal static double DistanceSquared(Point a, Point b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        internal static Guid Select(Point animal, IList<Farm> farms)
        {
            // A point with a NaN or infinite coordinate belongs to no farm.
            if (!animal.IsValid) return Guid.Empty;
            Guid winner = Guid.Empty;
            double best = double.PositiveInfinity;
            foreach (Farm farm in farms)
            {
                // Farms with an empty id, an invalid position, or a radius outside 5–40 are
                // skipped.
                if (farm.Identity == Guid.Empty || !farm.Position.IsValid || !Finite(farm.Radius)
                    || farm.Radius < 5f || farm.Radius > 40f) continue;
                double distance = DistanceSquared(animal, farm.Position);
                // The boundary is inclusive, and the radius is widened to double before squaring.
                // With radius 10, an animal offset by (6, 8, 0) has distance² 100 and still
                // counts.
                if (distance > farm.Radius * (double)farm.Radius) continue;
                // The first farm in range always beats the infinite starting distance. Equal
                // distances go to the smaller Guid, so the result does not depend on list order.
                if (distance < best || distance == best && farm.Identity.CompareTo(winner) < 0)
                { best = distance; winner = farm.Identity; }
            }
            // Guid.Empty when no farm contains the point.
            return winner;
        }

        /// <summary>
        /// Untamed animals are never counted. Names must match exactly, including case; any other
        /// prefab gives None.
        /// </summary>
        internal static AnimalKind Classify(string prefab, bool tamed)
        {
            if (!tamed) return AnimalKind.None;
            switch (prefab)
            {
                case "Boar": return AnimalKind.BoarAdult;
                case "Boar_piggy": return AnimalKind.BoarBaby;
                case "Wolf": return AnimalKind.WolfAdult;
                case "Wolf_cub": return AnimalKind.WolfBaby;
                case "Lox": return AnimalKind.LoxAdult;
                case "Lox_Calf": return AnimalKind.LoxBaby;
                case "Deer": return AnimalKind.DeerAdult;
                case "Fenvelor_Fawn": return AnimalKind.DeerBaby;
                case "Hen": return AnimalKind.HenAdult;
                case "Chicken": return AnimalKind.HenBaby;
                case "Asksvin": return AnimalKind.AsksvinAdult;
                case "Asksvin_hatchling": return AnimalKind.AsksvinBaby;
                case "Moose": return AnimalKind.MooseAdult;
                case "Moose_calf": return AnimalKind.MooseBaby;
                default: return AnimalKind.None;
            }
        }
    }

    internal sealed class FarmCounts
    {
        /// <summary>
        /// The Protected counters include adults and babies with protective names, and the
        /// NamedAdults counters include adults only. LoxPregnant, HenEggs and AsksvinEggs are never
        /// changed by Add.
        /// </summary>
        internal int BoarAdults, BoarBabies, BoarProtected, WolfAdults, WolfBabies, WolfProtected, LoxAdults, LoxBabies, LoxProtected, LoxNamedAdults, LoxPregnant, DeerAdults, DeerBabies, DeerProtected, DeerNamedAdults, BoarNamedAdults, WolfNamedAdults, HenAdults, HenBabies, HenProtected, HenNamedAdults, HenEggs, AsksvinAdults, AsksvinBabies, AsksvinProtected, AsksvinNamedAdults, AsksvinEggs, MooseAdults, MooseBabies, MooseProtected, MooseNamedAdults;
        /// <summary>
        /// Sums only the adult and baby counters; the protected, named, pregnant and egg counters
        /// are left out.
        /// </summary>
        internal int Total => BoarAdults + BoarBabies + WolfAdults + WolfBabies + LoxAdults + LoxBabies + DeerAdults + DeerBabies + HenAdults + HenBabies + AsksvinAdults + AsksvinBabies + MooseAdults + MooseBabies;
        internal void Add(FarmMembership.AnimalKind kind, string rawName, string localizedName = null)
        {
            // Computed before the switch, but only used for known kinds; None changes no counter.
            bool protectedName = FarmMembership.HasProtectiveName(kind, rawName, localizedName);
            switch (kind)
            {
                case FarmMembership.AnimalKind.BoarAdult: BoarAdults++; if (protectedName) { BoarProtected++; BoarNamedAdults++; } break;
                case FarmMembership.AnimalKind.BoarBaby: BoarBabies++; if (protectedName) BoarProtected++; break;
                case FarmMembership.AnimalKind.WolfAdult: WolfAdults++; if (protectedName) { WolfProtected++; WolfNamedAdults++; } break;
                case FarmMembership.AnimalKind.WolfBaby: WolfBabies++; if (protectedName) WolfProtected++; break;
                case FarmMembership.AnimalKind.LoxAdult: LoxAdults++; if (protectedName) { LoxProtected++; LoxNamedAdults++; } break;
                case FarmMembership.AnimalKind.LoxBaby: LoxBabies++; if (protectedName) LoxProtected++; break;
                case FarmMembership.AnimalKind.DeerAdult: DeerAdults++; if (protectedName) { DeerProtected++; DeerNamedAdults++; } break;
                case FarmMembership.AnimalKind.DeerBaby: DeerBabies++; if (protectedName) DeerProtected++; break;
                case FarmMembership.AnimalKind.HenAdult: HenAdults++; if (protectedName) { HenProtected++; HenNamedAdults++; } break;
                case FarmMembership.AnimalKind.HenBaby: HenBabies++; if (protectedName) HenProtected++; break;
                case FarmMembership.AnimalKind.AsksvinAdult: AsksvinAdults++; if (protectedName) { AsksvinProtected++; AsksvinNamedAdults++; } break;
                case FarmMembership.AnimalKind.AsksvinBaby: AsksvinBabies++; if (protectedName) AsksvinProtected++; break;
                case FarmMembership.AnimalKind.MooseAdult: MooseAdults++; if (protectedName) { MooseProtected++; MooseNamedAdults++; } break;
                case FarmMembership.AnimalKind.MooseBaby: MooseBabies++; if (protectedName) MooseProtected++; break;
            }
        }
        /// <summary>
        /// Each adult, baby and egg counter must be between 0 and maximum, and the total at most
        /// maximum. Each Protected must be between 0 and that species' adults plus babies. The
        /// NamedAdults counters and LoxPregnant are not checked. With maximum 10, 6 boar adults
        /// plus 5 wolf adults give a total of 11 and fail.
        /// </summary>
        internal bool IsValid(int maximum) { return BoarAdults >= 0 && BoarBabies >= 0 && WolfAdults >= 0 && WolfBabies >= 0 && BoarAdults <= maximum && BoarBabies <= maximum && WolfAdults <= maximum && WolfBabies <= maximum && Total <= maximum && BoarProtected >= 0 && BoarProtected <= BoarAdults + BoarBabies && WolfProtected >= 0 && WolfProtected <= WolfAdults + WolfBabies && LoxAdults >= 0 && LoxAdults <= maximum && LoxBabies >= 0 && LoxBabies <= maximum && LoxProtected >= 0 && LoxProtected <= LoxAdults + LoxBabies && DeerAdults >= 0 && DeerAdults <= maximum && DeerBabies >= 0 && DeerBabies <= maximum && DeerProtected >= 0 && DeerProtected <= DeerAdults + DeerBabies && HenAdults >= 0 && HenAdults <= maximum && HenBabies >= 0 && HenBabies <= maximum && HenProtected >= 0 && HenProtected <= HenAdults + HenBabies && HenEggs >= 0 && HenEggs <= maximum && AsksvinAdults >= 0 && AsksvinAdults <= maximum && AsksvinBabies >= 0 && AsksvinBabies <= maximum && AsksvinProtected >= 0 && AsksvinProtected <= AsksvinAdults + AsksvinBabies && AsksvinEggs >= 0 && AsksvinEggs <= maximum && MooseAdults >= 0 && MooseAdults <= maximum && MooseBabies >= 0 && MooseBabies <= maximum && MooseProtected >= 0 && MooseProtected <= MooseAdults + MooseBabies; }
        /// <summary>
        /// Lists one line per species and a final total; eggs are shown only for hens and asksvin,
        /// and the protected and named counts are not shown.
        /// </summary>
        internal string Describe() { return "Boars: " + BoarAdults + " adults / " + BoarBabies + " babies\nDeer: " + DeerAdults + " adults / " + DeerBabies + " fawns\nWolves: " + WolfAdults + " adults / " + WolfBabies + " babies\nLox: " + LoxAdults + " adults / " + LoxBabies + " calves\nHens: " + HenAdults + " adults / " + HenBabies + " chicks / " + HenEggs + " eggs\nAsksvin: " + AsksvinAdults + " adults / " + AsksvinBabies + " hatchlings / " + AsksvinEggs + " eggs\nMoose: " + MooseAdults + " adults / " + MooseBabies + " calves\nTotal: " + Total; }
    }
}
