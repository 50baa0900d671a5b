/*
 * Keeps a player's list of at most 8 watched worker spots, each a kind plus a horizontal position.
 * The list is stored in the player's custom data as 'kind:x,z' items joined by ';'. Read parses
 * that text and, once, folds in a legacy single mining position and removes its key. Write stores
 * or removes the text, then Mirror copies it onto the player's ZDO when this client owns it, and
 * the map is told to refresh. Spots count as the same when their kinds match and they are within 1
 * m horizontally, which keeps Parse, Toggle and Migrate free of duplicates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    internal static class WorkerWatch
    {
        internal sealed class Spot
        {
            internal Kind Kind;
            internal Vector3 At;
        }

        internal sealed class Area
        {
            internal Spot Spot;
            internal float Radius;
        }

        /// <summary>
        /// The order of the members indexes both Words and Names, so all three must stay aligned.
        /// </summary>
        internal enum Kind
        {
            Farm,
            Crop,
            Tree,
            Mining,
            Hauler,
            General,
            Serpent,
            Fishing,
            Upkeep,
            Builder,
            Forage,
            Guard,
        }

        private static readonly string[] Words = { "farm", "crop", "tree", "mining", "hauler", "general", "serpent", "fishing", "upkeep", "builder", "forage", "guard" };
        private static readonly string[] Names =
        {
            "Herdwarden shrine", "Seedsower shrine", "Grovetender shrine", "Orebringer shrine",
            "Haulwright shrine", "Runekeeper's home", "serpent depot", "Netcaster shrine",
            "Hallmender shrine", "Stonelayer shrine", "Wildbringer shrine", "Hearthguard shrine",
        };

        internal static string Name(Kind kind)
        {
            return Names[(int)kind];
        }
        internal static bool TryKind(string word, out Kind kind)
        {
            // Trimmed and lowercased before lookup. On failure kind is set to the first member and
            // false is returned.
            int found = word == null
                ? -1
                : Array.IndexOf(Words, word.Trim().ToLowerInvariant());
            kind = (Kind)(found < 0 ? 0 : found);
            return found >= 0;
        }
        internal static Spot At(Kind kind, Vector3 position)
        {
            return new Spot { Kind = kind, At = new Vector3(position.x, 0f, position.z) };
        }
        internal static bool Same(Spot a, Spot b)
        {
            // Squared horizontal distance up to 1, so (0, 0) and (0.6, 0.8), exactly 1 m apart,
            // count as the same spot.
            return a.Kind == b.Kind && Flat(a.At - b.At).sqrMagnitude <= 1f;
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        internal static string Format(IEnumerable<Spot> spots)
        {
            // At most two decimals; for example a tree spot at (12.5, −3) becomes "tree:12.5,-3".
            return string.Join(";", spots.Select(s => Words[(int)s.Kind] + ":"
                + Number(s.At.x) + "," + Number(s.At.z)).ToArray());
        }
        private static string Number(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static List<Spot> Parse(string text)
        {
            List<Spot> spots = new List<Spot>();
            // An oversized save value is itself damage, not a location; refusing the whole thing is
            // safer than reconstructing half of it.
            if (string.IsNullOrEmpty(text) || text.Length > MaxText)
            {
                return spots;
            }
            foreach (string item in text.Split(';'))
            {
                // Reading stops once the list is full. Malformed items are skipped, and of two
                // matching spots the first one is kept.
                if (spots.Count >= Max)
                {
                    break;
                }
                int cut = item.IndexOf(':');
                Kind kind;
                Vector3 at;
                Spot spot;
                if (cut > 0 && TryKind(item.Substring(0, cut), out kind)
                    && ParsePlace(item.Substring(cut + 1), out at))
                {
                    spot = new Spot { Kind = kind, At = at };
                    if (!spots.Any(s => Same(s, spot)))
                    {
                        spots.Add(spot);
                    }
                }
            }
            return spots;
        }

        internal static bool ParsePlace(string text, out Vector3 at)
        {
            at = Vector3.zero;
            string[] part = text?.Split(',');
            float x, z;
            // Needs exactly two invariant-culture numbers, and the point must pass
            // FarmCensus.Point's validity check.
            if (part == null || part.Length != 2
                || !float.TryParse(part[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(part[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                || !Farming.FarmCensus.Point(new Vector3(x, 0f, z)).IsValid)
            {
                return false;
            }
            at = new Vector3(x, 0f, z);
            return true;
        }

        /// <summary>
        /// Returns −1 when a matching spot was removed, 1 when the spot was added, and 0 when the
        /// list was already full.
        /// </summary>
        internal static int Toggle(List<Spot> spots, Spot spot)
        {
            int cut = spots.FindIndex(s => Same(s, spot));
            if (cut >= 0)
            {
                spots.RemoveAt(cut);
                return -1;
            }
            if (spots.Count >= Max)
            {
                return 0;
            }
            spots.Add(spot);
            return 1;
        }

        internal static List<Spot> Migrate(string text, string legacyMining)
        {
            List<Spot> spots = Parse(text);
            Vector3 old;
            // The legacy position is added as a mining spot only if there is room and it does not
            // match an existing spot.
            if (ParsePlace(legacyMining, out old) && spots.Count < Max)
            {
                Spot oldSpot = new Spot
                {
                    Kind = Kind.Mining,
                    At = old,
                };
                if (!spots.Any(s => Same(s, oldSpot)))
                {
                    spots.Add(oldSpot);
                }
            }
            return spots;
        }

        internal static Area Pick(IEnumerable<Area> areas, Vector3 point, Kind? only)
        {
            // Null areas are skipped and the radius test is inclusive. Among the areas that match,
            // the one nearest horizontally wins.
            return areas.Where(a => a?.Spot != null && (!only.HasValue || a.Spot.Kind == only.Value)
                && Flat(point - a.Spot.At).sqrMagnitude <= a.Radius * a.Radius)
                .OrderBy(a => Flat(point - a.Spot.At).sqrMagnitude).FirstOrDefault();
        }

        internal static List<Spot> Read(Player player)
        {
            // The list is empty when the dev console is disabled.
            if (!player || !DevConsole.Enabled)
            {
                return new List<Spot>();
            }
            string text;
            player.m_customData.TryGetValue(Key, out text);
            string legacy;
            if (!player.m_customData.TryGetValue(LegacyMiningKey, out legacy))
            {
                return Parse(text);
            }
            // Migration is written back at once and the legacy key removed, so it happens only
            // once.
            List<Spot> migrated = Migrate(text, legacy);
            player.m_customData.Remove(LegacyMiningKey);
            Write(player, migrated);
            return migrated;
        }

        internal static void Write(Player player, List<Spot> spots)
        {
            if (!player)
            {
                return;
            }
            if (spots == null || spots.Count == 0)
            {
                player.m_customData.Remove(Key);
            }
            else
            {
                player.m_customData[Key] = Format(spots);
            }
            Mirror(player);
            WorkerWatchMap.Changed();
        }

        internal static string Mirror(Player player)
        {
            if (!player)
            {
                return "";
            }
            // Read writes through Write, which calls Mirror again. The legacy key is already gone
            // by then, so this branch does not repeat.
            if (DevConsole.Enabled && player.m_customData.ContainsKey(LegacyMiningKey))
            {
                Read(player);
            }
            string text = DevConsole.Enabled && player.m_customData.TryGetValue(Key, out text)
                ? text : "";
            ZNetView view = player.m_nview;
            // The ZDO is written only by its owner and only when the value differs. With the
            // console disabled an empty string is mirrored.
            if (view && view.IsValid() && view.IsOwner() && view.GetZDO().GetString(Key, "") != text)
            {
                view.GetZDO().Set(Key, text);
            }
            return text;
        }

        internal const string Key = "fenvelor.watch.v2";
        internal const string LegacyMiningKey = "fenvelor.mining.watch.v1";
        internal const int Max = 8;
        internal const int MaxText = 2048;
        internal const float Match = 1f;
    }
}
