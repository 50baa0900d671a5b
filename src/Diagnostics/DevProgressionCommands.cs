/*
 * Provides two cheat-gated console commands for inspecting and forcing world progression. rbprog
 * with no option, or with items, reads ProgressionNetwork.Current to show the revision, entered
 * biomes per tier and obtained items; unlock, obtain and reset change the record through the
 * ProgressionNetwork instance. rbunlock chains UnlockThrough at the highest tier, ObtainAll and
 * DevConsole's character unlock. Changes are sent through network.Report, so the shown state can
 * lag behind them. Every message goes both to the terminal and to the log.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Fenvelor.Progression;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>
    /// 0.5: live reporting and control of the world progression for testing. Every command here is
    /// cheats-gated.
    /// </summary>
    internal static class DevProgressionCommands
    {
        /// <summary>
        /// Sets the boss key of every tier up to <paramref name="target"/> and reports the biomes of
        /// those tiers as entered. Nothing is ever taken off.
        /// </summary>
        internal static void UnlockThrough(ProgressionNetwork network, Tier target)
        {
            // Starts empty and gains one biome flag per tier by OR, so unlocking through the third
            // tier sends all three flags in a single Report call.
            var biomes = Heightmap.Biome.None;
            // The filter keeps the target tier itself and every tier ordered before it.
            foreach (var tier in ProgressionTiers.All.Where(t => t <= target))
            {
                var key = ProgressionTiers.BossKey(tier);
                // A tier without a boss key is skipped here but still adds its biome. A key is
                // only ever set, never cleared, and a key already present is left alone.
                if (key != null && !ZoneSystem.instance.GetGlobalKey(key)) ZoneSystem.instance.SetGlobalKey(key);
                biomes |= ProgressionTiers.Biome(tier);
            }
            // Sends the combined biome flags with no item list.
            network.Report(biomes, null);
        }

        /// <summary>
        /// "Obtain everything obtainable in the world": report every valid item the client's
        /// ObjectDB has. The count returned is what the client sent.
        /// </summary>
        internal static int ObtainAll(ProgressionNetwork network)
        {
            // The bool cast is Unity's check, dropping null or destroyed prefabs. Distinct
            // collapses duplicate names, so the returned count matches the list actually sent.
            var all = ObjectDB.instance.m_items.Where(prefab => (bool)prefab && ProgressionState.ValidName(prefab.name))
                .Select(prefab => prefab.name).Distinct().ToList();
            network.Report(Heightmap.Biome.None, all);
            return all.Count;
        }

        private static void Report(Terminal terminal, string message)
        {
            // A null terminal still logs the message.
            terminal?.AddString(message);
            Jotunn.Logger.LogInfo(message);
        }

        internal class ProgressCommand : ConsoleCommand
        {
            public override string Name => "rbprog";
            public override string Help => "[items <filter> | unlock <tier> | obtain <item> | reset] " +
                                           "Show or change the world's 0.5 progression: tiers, entered biomes, obtained items.";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                // Falls back to the game console when no terminal is passed.
                var terminal = context ?? Console.instance;
                var network = ProgressionNetwork.Instance;
                // Both the network layer and a live ZNet are needed before any option is read.
                if (!ZNet.instance || network == null) { Report(terminal, "rbprog: load a world first."); return; }

                // The option is trimmed and lowercased. The remaining arguments are rejoined with
                // single spaces, so 'rbprog items copper ore' filters on 'copper ore'.
                var sub = args != null && args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
                var rest = args != null && args.Length > 1 ? string.Join(" ", args.Skip(1)).Trim() : "";
                var state = ProgressionNetwork.Current;
                if (sub.Length == 0 || sub == "items")
                {
                    // Until the server's state has arrived, neither the summary nor the item list
                    // can be shown.
                    if (!Unlocks.Ready || state == null) { Report(terminal, "rbprog: waiting for the world's progression state from the server."); return; }
                    if (sub == "items")
                    {
                        // The match is a case-insensitive substring, and an empty filter matches
                        // everything. Ordinal ordering keeps the output stable.
                        var matches = state.Obtained.Where(n => rest.Length == 0 || n.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0)
                            .OrderBy(n => n, StringComparer.Ordinal).ToList();
                        // At most 60 names are printed: 75 matches print 60 names and then ', and
                        // 15 more'.
                        Report(terminal, "rbprog: " + matches.Count + " obtained item(s)" + (rest.Length > 0 ? " matching '" + rest + "'" : "") + ": " +
                                          string.Join(", ", matches.Take(60)) + (matches.Count > 60 ? ", and " + (matches.Count - 60) + " more" : "") + ".");
                    }
                    else
                    {
                        // A tier counts as entered when its biome flag overlaps the state's
                        // Entered flags.
                        var entered = ProgressionTiers.All.Where(t => (state.Entered & ProgressionTiers.Biome(t)) != 0).Select(ProgressionTiers.Name).ToList();
                        Report(terminal, "rbprog: revision " + state.Revision + "; entered: " + (entered.Count > 0 ? string.Join(", ", entered) : "none") +
                                          "; obtained items: " + state.Obtained.Count + ".");
                        foreach (var tier in ProgressionTiers.All)
                            Report(terminal, "  " + (int)tier + ". " + Unlocks.Describe(tier));
                    }
                }
                else if (sub == "unlock")
                {
                    // If the text cannot be parsed, only the usage hint is printed and nothing
                    // changes.
                    if (!ProgressionTiers.TryParse(rest, out var tier))
                    {
                        Report(terminal, "rbprog unlock: give a tier 1-8 or a biome name, for example 'rbprog unlock swamp'.");
                    }
                    else if (!ZoneSystem.instance)
                    {
                        Report(terminal, "rbprog unlock: the world is not ready yet.");
                    }
                    else
                    {
                        UnlockThrough(network, tier);
                        Report(terminal, "rbprog: set the boss keys and entered biomes through " + ProgressionTiers.Name(tier) +
                                          ". Run 'rbprog' in a second or two to see it.");
                    }
                }
                else if (sub == "obtain")
                {
                    // A missing ObjectDB or an empty name both yield null, so a single not-found
                    // message covers both cases.
                    var prefab = ObjectDB.instance && rest.Length > 0 ? ObjectDB.instance.GetItemPrefab(rest) : null;
                    if (!prefab)
                    {
                        Report(terminal, "rbprog obtain: no item prefab named '" + rest + "'. Use the prefab name, for example CopperOre.");
                    }
                    else
                    {
                        // Reports the prefab's own name rather than the text as typed.
                        network.Report(Heightmap.Biome.None, new[] { prefab.name });
                        Report(terminal, "rbprog: reported " + prefab.name + " as obtained.");
                    }
                }
                else if (sub == "reset")
                {
                    // Current is read only after a successful reset, so the printed revision is
                    // the one after the reset.
                    if (!network.ResetWorld())
                        Report(terminal, "rbprog reset: only the host or a single-player game can reset; the server keeps the record.");
                    else
                        Report(terminal, "rbprog: cleared entered biomes and obtained items (revision " + ProgressionNetwork.Current.Revision +
                                          "). Boss keys are unchanged; the game's 'removekey' clears those. " +
                                          "What you carry and the biome you stand in are reported again at your next inventory change or biome crossing, " +
                                          "and your character's history seeds the record again next time you join.");
                }
                else
                {
                    // Echoes the Help text after the unknown option.
                    Report(terminal, "rbprog: unknown option '" + sub + "'. " + Help);
                }
            }
        }

        internal class UnlockCommand : ConsoleCommand
        {
            public override string Name => "rbunlock";
            public override string Help => "Unlock everything for testing: every progression tier (boss keys and biomes), every item obtained in the world, " +
                                            "and every recipe, material, build piece and station for your character.";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                var terminal = context ?? Console.instance;
                var network = ProgressionNetwork.Instance;
                var player = Player.m_localPlayer;
                if (!ZNet.instance || network == null || !ZoneSystem.instance || !ObjectDB.instance || !player)
                {
                    Report(terminal, "rbunlock: load a world first.");
                    return;
                }

                // Using the highest tier makes UnlockThrough cover every tier.
                UnlockThrough(network, ProgressionTiers.All.Max());
                var items = ObtainAll(network);
                Report(terminal, "rbunlock: set every boss key and entered biome (Meadows through " +
                                  ProgressionTiers.Name(ProgressionTiers.All.Max()) + ") and marked " + items +
                                  " items obtained; the server takes them over a few seconds ('rbprog' shows the count).");
                // The unlock routine's message begins with 'rbmax:'; that prefix is swapped so the
                // output reads as this command's.
                Report(terminal, DevConsole.UnlockEverything(player).Replace("rbmax:", "rbunlock:"));
            }
        }
    }
}
