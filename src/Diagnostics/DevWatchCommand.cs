/*
 * The rbsee console command keeps a list of watched worker areas for the local character. The list
 * is read with WorkerWatch.Read, changed in memory, and saved with WorkerWatch.Write after each
 * change. "list" prints the list, and "off" clears it or drops one numbered entry. Otherwise, an
 * optional kind narrows WorkerWatch.Pick to the area around the player, and WorkerWatch.Toggle
 * adds or removes that area. The limit of 8 appears in the messages.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>Keeps one character's worker watches.</summary>
    internal static class DevWatchCommand
    {
        /// <summary>
        /// The X and Z coordinates are rounded to whole metres, so a spot at (12.6, 40, -3.2)
        /// prints as "at 13 -3". Height is left out.
        /// </summary>
        private static string Describe(WorkerWatch.Spot spot)
        {
            return WorkerWatch.Name(spot.Kind) + " at " + Round(spot.At.x) + " " + Round(spot.At.z);
        }

        private static string Count(List<WorkerWatch.Spot> spots)
        {
            return "Watching " + spots.Count + " of " + 8 + ".";
        }

        /// <summary>
        /// Entries are numbered from 1, which is the numbering 'rbsee off &lt;n&gt;' expects.
        /// </summary>
        private static string List(List<WorkerWatch.Spot> spots)
        {
            return spots.Count == 0
                ? "rbsee: nothing is watched. Type rbsee inside a worker's area."
                : "rbsee: watching " + spots.Count + ": " + string.Join("; ", spots.Select((s, i) => (i + 1) + ". " + Describe(s))) + ".";
        }

        private static string Round(float value)
        {
            // The invariant culture keeps the output free of locale-specific characters.
            return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Watches the worker area you are standing in on your map from anywhere: its ring, spirits and counts. Several areas can
        /// be watched at once; typed again inside a watched area, it stops watching that one.
        /// </summary>
        internal class SeeCommand : ConsoleCommand
        {
            public override string Name => "rbsee";
            public override string Help => "[kind | list | off [n]] Watch the worker area you stand in (a shrine, a Runekeeper's home or a serpent depot) on your map from anywhere: its ring, spirits and counts. Typed there again it stops. 'rbsee mining' picks that kind where areas overlap; 'rbsee list' lists; 'rbsee off' stops all, 'rbsee off 2' the second.";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                Terminal terminal = context ?? Console.instance;
                Player player = Player.m_localPlayer;
                if (!player)
                {
                    Report(terminal, "rbsee: no local player yet. Load a world first.");
                    return;
                }

                // This list is the working copy. Every branch that changes it writes it back
                // before replying.
                List<WorkerWatch.Spot> watching = WorkerWatch.Read(player);
                string command = args != null && args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";

                if (command == "list")
                {
                    Report(terminal, List(watching));
                    return;
                }

                if (command == "off")
                {
                    // This branch needs args to have at least one element, since the command word
                    // came from it.
                    if (args.Length > 1)
                    {
                        // The number must be between 1 and the current count. With three watches,
                        // "off 4", "off 0" and any text that is not a number are all rejected.
                        if (!int.TryParse(args[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int number) || number < 1 || number > watching.Count)
                        {
                            Report(terminal, "rbsee: 'rbsee off <n>' takes a number from 'rbsee list'" + (watching.Count > 0 ? " (1-" + watching.Count + ")." : "; nothing is watched."));
                            return;
                        }

                        // The numbers from the list start at 1, so the index is one less.
                        WorkerWatch.Spot removed = watching[number - 1];
                        watching.RemoveAt(number - 1);
                        WorkerWatch.Write(player, watching);
                        Report(terminal, "rbsee: stopped watching the " + Describe(removed) + ". " + Count(watching));
                        return;
                    }
                    // With no number given, an empty list is written. The reply still uses the old
                    // count to say how many watches stopped.
                    WorkerWatch.Write(player, new List<WorkerWatch.Spot>());
                    Report(terminal, watching.Count == 0 ? "rbsee: nothing was watched." : "rbsee: stopped watching all " + watching.Count + ".");
                    return;
                }
                // A null kind lets Pick choose any kind of area.
                WorkerWatch.Kind? wanted = null;
                if (command.Length > 0)
                {
                    // A first word that is not "list", "off" or a known kind is rejected before
                    // any area is looked up.
                    if (!WorkerWatch.TryKind(command, out WorkerWatch.Kind kind))
                    {
                        Report(terminal, "rbsee: expected nothing, a kind (farm, crop, tree, mining, hauler, general, serpent, fishing, upkeep, builder, forage, guard), 'list' or 'off'.");
                        return;
                    }
                    wanted = kind;
                }

                // The search uses the player's current position. A null result means the player is
                // in no area, or in none of the wanted kind.
                WorkerWatch.Area area = WorkerWatch.Pick(WorkerWatchRoles.Areas(), player.transform.position, wanted);
                if (area == null)
                {
                    Report(terminal, "rbsee: you are not inside " + (wanted == null ? "any worker's area" : "the area of a " + WorkerWatch.Name(wanted.Value)) + ". Stand inside one (its ring) and try again. " + Count(watching));
                    return;
                }

                // The branches below read 0 as the list being full, a positive value as added, and
                // a negative value as removed.
                int toggled = WorkerWatch.Toggle(watching, area.Spot);
                if (toggled == 0)
                {
                    Report(terminal, "rbsee: already watching " + 8 + ", the most. 'rbsee list' and 'rbsee off <n>' free one.");
                    return;
                }
                // The list is saved only once Toggle has changed it.
                WorkerWatch.Write(player, watching);
                Report(terminal, toggled > 0
                    ? "rbsee: watching the " + Describe(area.Spot) + " (radius " + Round(area.Radius) + " m). Its ring, spirits and counts stay on your map wherever you are, also after a relog with this character. " + Count(watching)
                    : "rbsee: stopped watching the " + Describe(area.Spot) + ". " + Count(watching));
            }
        }

        private static void Report(Terminal context, string message)
        {
            context?.AddString(message);
            Jotunn.Logger.LogInfo(message);
        }
    }
}
