/*
 * Console commands for testing world progression, each guarded until a world, the network and any
 * needed game singletons exist. UnlockThrough sets boss global keys directly through ZoneSystem,
 * then sends one combined biome mask to the progression network. ObtainAll sends every valid item
 * prefab name from ObjectDB. rbprog reads the state the network holds, or applies one unlock,
 * obtain or reset. rbunlock runs UnlockThrough at the highest tier, then ObtainAll, then the
 * character-wide unlock from DevConsole. Every message goes through Report, which writes to the
 * terminal when there is one and always logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Fenvelor.Progression;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>
    /// Testing commands for the world's progression. The world's record is what the server says, so every command here reports
    /// through the progression network instead of changing state only locally.
    /// </summary>
    internal static class DevProgressionCommands
    {
        /// <summary>
        /// Sets this tier's boss key and biome flag and every lower one's, like a seeded character would have.
        /// </summary>
        internal static void UnlockThrough(ProgressionNetwork network, Tier target)
        {
            // The mask starts empty and collects the biome of each tier at or below the target, so
            // a single Report call carries every biome at once.
            Heightmap.Biome flags = (Heightmap.Biome)0;
            foreach (Tier tier in ProgressionTiers.All.Where(t => t <= target))
            {
                string key = ProgressionTiers.BossKey(tier);
                // A null key means that tier has no boss key to set. A key that is already present
                // is left alone rather than set again.
                if (key != null && !ZoneSystem.instance.GetGlobalKey(key))
                {
                    ZoneSystem.instance.SetGlobalKey(key);
                }
                flags |= ProgressionTiers.Biome(tier);
            }
            // No item names are passed here, only the biome mask.
            network.Report(flags, null);
        }

        /// <summary>
        /// Reports every valid item prefab as obtained, so tier unlocks and recipes show as if each item had been picked up.
        /// </summary>
        internal static int ObtainAll(ProgressionNetwork network)
        {
            // The truthiness check drops null or destroyed entries. Distinct stops a name listed
            // twice from being reported or counted twice.
            List<string> names = ObjectDB.instance.m_items
                .Where(prefab => prefab && ProgressionState.ValidName(prefab.name))
                .Select(prefab => prefab.name)
                .Distinct()
                .ToList();
            // A zero mask reports items only. The count returned is of unique names.
            network.Report(0, names);
            return names.Count;
        }

        /// <summary>
        /// When both the context and Console.instance are null, the terminal is null and the
        /// message is only logged.
        /// </summary>
        private static void Report(Terminal terminal, string message)
        {
            terminal?.AddString(message);
            Jotunn.Logger.LogInfo(message);
        }

        /// <summary>
        /// Reads or changes the world's progression: the current state, or one step at a time while testing.
        /// </summary>
        internal class ProgressCommand : ConsoleCommand
        {
            public override string Name => "rbprog";
            public override string Help => "[items <filter> | unlock <tier> | obtain <item> | reset] Show or change the world's 0.5 progression: tiers, entered biomes, obtained items.";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                // Without a context, output goes to the game console.
                Terminal terminal = context ?? Console.instance;
                var network = ProgressionNetwork.Instance;
                if (!ZNet.instance || network == null)
                {
                    Report(terminal, "rbprog: load a world first.");
                    return;
                }
                // Only the first word is the action. The rest is rejoined with spaces, so a biome
                // name of two words such as "black forest" reaches TryParse whole.
                string action = args != null && args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
                string argument = args != null && args.Length > 1 ? string.Join(" ", args.Skip(1)).Trim() : "";
                // This stays null until the server's state arrives, so only the read-only branches
                // check it.
                var state = ProgressionNetwork.Current;

                // An empty action shows the summary, and "items" shows the item list. Both need
                // the state and the Unlocks table to be ready.
                if (action.Length == 0 || action == "items")
                {
                    if (!Unlocks.Ready || state == null)
                    {
                        Report(terminal, "rbprog: waiting for the world's progression state from the server.");
                        return;
                    }
                    if (action == "items")
                    {
                        // The filter is a case-insensitive substring match, and the order is
                        // ordinal. Only 60 names are printed, so 75 matches show 60 names followed
                        // by ", and 15 more".
                        var names = state.Obtained
                            .Where(n => argument.Length == 0 || n.IndexOf(argument, StringComparison.OrdinalIgnoreCase) >= 0)
                            .OrderBy(n => n, StringComparer.Ordinal).ToList();
                        Report(terminal, "rbprog: " + names.Count + " obtained item(s)" + (argument.Length > 0 ? " matching '" + argument + "'" : "") + ": " + string.Join(", ", names.Take(60)) + (names.Count > 60 ? ", and " + (names.Count - 60) + " more" : "") + ".");
                        return;
                    }
                    // A tier counts as entered when its biome bit is set in the state's Entered
                    // mask.
                    var entered = ProgressionTiers.All
                        .Where(t => (state.Entered & ProgressionTiers.Biome(t)) != 0)
                        .Select(ProgressionTiers.Name).ToList();
                    Report(terminal, "rbprog: revision " + state.Revision + "; entered: " + (entered.Count > 0 ? string.Join(", ", entered) : "none") + "; obtained items: " + state.Obtained.Count + ".");
                    foreach (Tier tier in ProgressionTiers.All)
                    {
                        // Each tier's numeric value serves as its list number.
                        Report(terminal, "  " + (int)tier + ". " + Unlocks.Describe(tier));
                    }
                    return;
                }

                if (action == "unlock")
                {
                    if (!ProgressionTiers.TryParse(argument, out Tier target))
                    {
                        Report(terminal, "rbprog unlock: give a tier 1-8 or a biome name, for example 'rbprog unlock swamp'.");
                        return;
                    }
                    // UnlockThrough writes global keys through ZoneSystem.instance, so it must
                    // exist before the call.
                    if (!ZoneSystem.instance)
                    {
                        Report(terminal, "rbprog unlock: the world is not ready yet.");
                        return;
                    }
                    UnlockThrough(network, target);
                    // The state shown by rbprog changes only once the server answers, not at once,
                    // which is why the message asks the user to wait before checking.
                    Report(terminal, "rbprog: set the boss keys and entered biomes through " + ProgressionTiers.Name(target) + ". Run 'rbprog' in a second or two to see it.");
                }
                else if (action == "obtain")
                {
                    // The lookup uses the typed text. The reported name is the prefab's own name.
                    GameObject prefab = ObjectDB.instance && argument.Length > 0 ? ObjectDB.instance.GetItemPrefab(argument) : null;
                    if (!prefab)
                    {
                        Report(terminal, "rbprog obtain: no item prefab named '" + argument + "'. Use the prefab name, for example CopperOre.");
                        return;
                    }
                    network.Report(0, new[] { prefab.name });
                    Report(terminal, "rbprog: reported " + prefab.name + " as obtained.");
                }
                else if (action == "reset")
                {
                    // A false result from ResetWorld means this game may not reset, so nothing is
                    // reported as cleared.
                    if (!network.ResetWorld())
                    {
                        Report(terminal, "rbprog reset: only the host or a single-player game can reset; the server keeps the record.");
                        return;
                    }
                    // The revision is read after the reset, so it is the one the reset produced.
                    Report(terminal, "rbprog: cleared entered biomes and obtained items (revision " + ProgressionNetwork.Current.Revision + "). Boss keys are unchanged; the game's 'removekey' clears those. What you carry and the biome you stand in are reported again at your next inventory change or biome crossing, and your character's history seeds the record again next time you join.");
                }
                else
                {
                    // An unrecognised action echoes what was typed and appends the full help text.
                    Report(terminal, "rbprog: unknown option '" + action + "'. " + Help);
                }
            }
        }

        /// <summary>
        /// Opens one character up for testing without waiting for progression: every world tier, every item obtained and every recipe open.
        /// </summary>
        internal class UnlockCommand : ConsoleCommand
        {
            public override string Name => "rbunlock";
            public override string Help => "Unlock everything for testing: every progression tier (boss keys and biomes), every item obtained in the world, and every recipe, material, build piece and station for your character.";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                Terminal terminal = context ?? Console.instance;
                var network = ProgressionNetwork.Instance;
                Player player = Player.m_localPlayer;
                // All three helpers, and UnlockEverything, need every one of these objects, so all
                // are checked up front.
                if (!ZNet.instance || network == null || !ZoneSystem.instance || !ObjectDB.instance || !player)
                {
                    Report(terminal, "rbunlock: load a world first.");
                    return;
                }
                // Max picks the highest tier, so every tier's key and biome is included.
                UnlockThrough(network, ProgressionTiers.All.Max());
                int obtained = ObtainAll(network);
                Report(terminal, "rbunlock: set every boss key and entered biome (Meadows through " + ProgressionTiers.Name(ProgressionTiers.All.Max()) + ") and marked " + obtained + " items obtained; the server takes them over a few seconds ('rbprog' shows the count).");
                // UnlockEverything's result is shown with its "rbmax:" prefix replaced by this
                // command's name.
                Report(terminal, DevConsole.UnlockEverything(player).Replace("rbmax:", "rbunlock:"));
            }
        }
    }
}
