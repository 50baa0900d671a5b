/*
 * Assigns tamed animals to farm regions and judges whether their names are personal. Classify
 * turns a tamed prefab name into an adult or young kind, HasProtectiveName rejects the kind's
 * stock name, and Select picks the covering farm for a position.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Farming
{
    internal static class FarmMembership
    {
        internal enum AnimalKind { None, BoarAdult, BoarBaby, WolfAdult, WolfBaby, LoxAdult, LoxBaby, DeerAdult, DeerBaby }
        /// <summary>A generic valley name must not pass for a person-name choice.</summary>
        internal static bool HasProtectiveName(AnimalKind kind, string name, string localizedName = null)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Every kind other than boar, lox or deer, None included, is checked against "Wolf".
            string generic = kind == AnimalKind.BoarAdult || kind == AnimalKind.BoarBaby ? "Boar" : kind == AnimalKind.LoxAdult || kind == AnimalKind.LoxBaby ? "Lox" : kind == AnimalKind.DeerAdult || kind == AnimalKind.DeerBaby ? "Deer" : "Wolf";
            // The trimmed name must differ, ignoring case, from the generic word, its "$enemy_"
            // token and any given localized name; for DeerBaby, both " deer " and "$enemy_deer"
            // fail.
            return !string.Equals(name.Trim(), generic, StringComparison.OrdinalIgnoreCase) && !string.Equals(name.Trim(), "$enemy_" + generic.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(localizedName) || !string.Equals(name.Trim(), localizedName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        internal struct Point
        {
            internal double X, Y, Z;
            internal Point(double x, double y, double z) { X = x; Y = y; Z = z; }
            internal bool IsValid => Finite(X) && Finite(Y) && Finite(Z);
        }

        /// <summary>Minimal region data shared by packed headcounts and live membership selection.</summary>
        internal sealed class Farm
        {
            internal Guid Identity;
            internal Point Position;
            internal float Radius;
        }

        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        internal static double DistanceSquared(Point a, Point b) { double x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z; return x * x + y * y + z * z; }

        /// <summary>Follows normal flooding: nearest covering manor, then its lower identity.</summary>
        internal static Guid Select(Point animal, IList<Farm> farms)
        {
            // An animal with a NaN or infinite coordinate belongs to no farm; Guid.Empty also
            // means that no farm covers the point.
            if (!animal.IsValid) return Guid.Empty;
            Guid best = Guid.Empty; double bestDistance = double.PositiveInfinity;
            foreach (var farm in farms)
            {
                // Farms with an empty identity, a non-finite position or radius, or a radius
                // outside 5 to 40 are skipped.
                if (farm.Identity == Guid.Empty || !farm.Position.IsValid || !Finite(farm.Radius) || farm.Radius < 5f || farm.Radius > 40f) continue;
                double distance = DistanceSquared(animal, farm.Position); double limit = farm.Radius * (double)farm.Radius;
                // Squared distances are compared, the edge counts as inside, and a tie goes to the
                // lower identity; an animal 10 from a farm of radius 12 (100 ≤ 144) qualifies, but
                // one 8 from a farm of radius 6 (64 > 36) does not.
                if (distance <= limit && (distance < bestDistance || distance == bestDistance && farm.Identity.CompareTo(best) < 0)) { bestDistance = distance; best = farm.Identity; }
            }
            return best;
        }

        internal static AnimalKind Classify(string prefab, bool tamed)
        {
            if (!tamed) return AnimalKind.None;
            // Prefab names match exactly and case-sensitively; unknown names give None.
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
                default: return AnimalKind.None;
            }
        }
    }
}
