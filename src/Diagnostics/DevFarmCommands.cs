/*
 * Adds development console commands that inspect, stock, clear and time-shift the game around the
 * local player. Each command resolves its output terminal and checks that the player or world it
 * needs exists. It then parses and range-checks its arguments. The area commands measure
 * horizontal distance from the player, either through Within or an identical inline test. rbfill
 * and rbreset share ParseArgs and act only when their mode word allows it; otherwise they print a
 * count and stop. Every message goes through Report, so it reaches both the console and the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Entities;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    // Development-only commands for exercising the shrines.
    //
    //  - rbstat    [radius]            each shrine: work switch, census,
    //                                  storage links and who tends it; also
    //                                  nearby workers and records.
    //  - rbfill    confirm [radius]    put items in nearby chests, existing
    //                                  contents kept.
    //  - rbreset   confirm [radius]    remove nearby shrines and spirits for a
    //                                  clean run.
    //  - rbday     [n]                 skip to two hours past the next sunrise.
    //
    // rbfill and rbreset preview without 'confirm', and all radii must lie
    // between 5 and 200 m.

    internal static class DevFarmCommands
    {
        /// <summary>
        /// Used when no radius argument is given, both by rbstat's own parsing and by ParseArgs for
        /// rbfill and rbreset.
        /// </summary>
        internal const float DefaultRadius = 40f;
        private const float MinRadius = 5f, MaxRadius = 200f;
        /// <summary>
        /// Fraction of a day length subtracted from the current time before DayCommand asks EnvMan
        /// for today's day number.
        /// </summary>
        private const double MorningFraction = 0.15;
        /// <summary>
        /// Added after the target morning start as a share of the day length: for example, 2/24 of
        /// an 1800 s day is 150 s.
        /// </summary>
        private const double HoursPastSunrise = 2.0;

        /// <summary>
        /// Shared parser for "mode [radius]" or a lone "[radius]". The mode is trimmed and
        /// lower-cased, and is empty when no arguments are given or the first is a number. The
        /// radius defaults to 40 m and must be finite and between 5 and 200 m. Returns false after
        /// reporting the problem.
        /// </summary>
        private static bool ParseArgs(string[] args, string name, Terminal terminal, out string mode, out float radius)
        {
            mode = args != null && args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
            radius = DefaultRadius;

            // A numeric first argument means no mode was given. For example, 'rbfill 30' yields
            // mode "" and radius 30, which is a preview, and any second argument is ignored.
            if (float.TryParse(mode, NumberStyles.Float, CultureInfo.InvariantCulture, out float first))
            {
                mode = "";
                radius = first;
            }
            else if (args != null && args.Length > 1
                && !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
            {
                // Reached only when the first argument is a word and the second does not parse.
                // 'rbreset confirm far' stops here, while 'rbreset confirm' keeps the 40 m
                // default.
                Report(terminal, name + ": '" + args[1] + "' is not a radius.");
                return false;
            }

            // NaN fails every ordinary comparison, so it is tested explicitly; 'rbfill confirm
            // 300' also stops here with the range message.
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius < MinRadius || radius > MaxRadius)
            {
                Report(terminal, name + ": radius must be between " + Round(MinRadius) + " and " + Round(MaxRadius) + ".");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares squared horizontal distance, so height is ignored. A point 30 m east of and 50
        /// m above the centre is within a 40 m radius, because 30 squared is 900, which does not
        /// exceed 1600.
        /// </summary>
        private static bool Within(Vector3 point, Vector3 centre, float radius)
        {
            Vector3 d = point - centre;
            d.y = 0f;
            return d.sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// Horizontal distance in whole metres, rounded by the "0" format; 12.6 m prints as '13 m'.
        /// </summary>
        private static string Offset(Vector3 point, Vector3 centre)
        {
            Vector3 d = point - centre;
            d.y = 0f;
            return d.magnitude.ToString("0", CultureInfo.InvariantCulture) + " m";
        }

        private static string Round(float value)
        {
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null context only skips the console line; the message is still written to the log.
        /// </summary>
        private static void Report(Terminal context, string message)
        {
            context?.AddString(message);
            Jotunn.Logger.LogInfo(message);
        }

        internal class StatusCommand : ConsoleCommand
        {
            public override string Name => "rbstat";
            public override string Help => "Report nearby Fenvelor shrines and workers: work switch, counts, storage links and current job. Read-only. 'rbstat [radius]', default 40 m.";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                // Falls back to the game console when no terminal is passed. With neither
                // available there is nowhere to print, so it returns without a message.
                Terminal output = context ?? Console.instance;
                if (!output) return;

                Player player = Player.m_localPlayer;
                if (!player)
                {
                    Report(output, "rbstat: no local player yet. Load a world first.");
                    return;
                }

                // rbstat takes no mode word, so args[0] is read directly as the radius; the same 5
                // to 200 m limits are applied below.
                float radius = DefaultRadius;
                if (args != null && args.Length > 0
                    && !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
                {
                    Report(output, "rbstat: '" + args[0] + "' is not a radius.");
                    return;
                }

                if (float.IsNaN(radius) || float.IsInfinity(radius) || radius < MinRadius || radius > MaxRadius)
                {
                    Report(output, "rbstat: radius must be between " + Round(MinRadius) + " and " + Round(MaxRadius) + ".");
                    return;
                }

                Vector3 centre = player.transform.position;
                int posts = 0;
                // The !loaded test skips entries whose Unity object has been destroyed, and only
                // posts within the radius are counted and described.
                foreach (Fenvelor.Farming.FarmPost loaded in Fenvelor.Farming.FarmPost.Loaded)
                {
                    if (!loaded || !Within(loaded.transform.position, centre, radius))
                        continue;
                    posts++;
                    Report(output, Describe(loaded, centre));
                }

                int spirits = 0;
                foreach (Fenvelor.Farming.FarmSpirit loaded in Fenvelor.Farming.FarmSpirit.Loaded)
                {
                    if (!loaded || !Within(loaded.transform.position, centre, radius))
                        continue;
                    spirits++;
                    Report(output, Describe(loaded, centre));
                }

                // Haulwright records are only counted, not described, and their line appears only
                // when at least one is nearby.
                int haulerRecords = 0;
                foreach (Fenvelor.Hauling.HaulerRecord loaded in Fenvelor.Hauling.HaulerRecord.Loaded)
                {
                    if (loaded && Within(loaded.transform.position, centre, radius))
                        haulerRecords++;
                }
                if (haulerRecords > 0)
                    Report(output, "rbstat: " + haulerRecords.ToString() + " Haulwright record(s) nearby.");

                int generals = 0;
                foreach (Fenvelor.General.GeneralRecord loaded in Fenvelor.General.GeneralRecord.Loaded)
                {
                    if (!loaded || !Within(loaded.transform.position, centre, radius))
                        continue;
                    // A record whose State returns null is skipped and not counted among the
                    // generals.
                    var general = loaded.State();
                    if (general == null)
                        continue;
                    generals++;
                    // Shows the first six hex digits of the worker id, because the "N" format has
                    // no dashes. An empty Leader prints 'original' and any other prints
                    // 'companion', and TaskIndex is shown 1-based.
                    Report(output, "rbstat: General " + general.Worker.ToString("N").Substring(0, 6)
                        + (general.Leader == Guid.Empty ? " original" : " companion") + " | " + general.Step.ToString()
                        + " | active task " + (general.TaskIndex + 1).ToString()
                        + " | " + general.Status);
                    // One indented line per task gives the source, station and destination labels,
                    // the recipe, the status and the counts of input and output lots.
                    for (int t = 0; t < general.Tasks.Length; t++)
                    {
                        var task = general.Tasks[t];
                        // When Destination is null, the label for null is printed; otherwise each
                        // entry of Destinations is labelled and joined with ' + '.
                        Report(output, "  Task " + (t + 1).ToString() + ": "
                            + Fenvelor.General.GeneralRecord.Label(task.Source) + " -> "
                            + Fenvelor.General.GeneralRecord.Label(task.Station) + " -> "
                            + (task.Destination == null
                                ? Fenvelor.General.GeneralRecord.Label(null)
                                : string.Join(" + ", System.Linq.Enumerable.Select<Fenvelor.General.GeneralLink, string>(
                                    task.Destinations, Fenvelor.General.GeneralRecord.Label)))
                            + " | " + task.Recipe
                            + " | " + task.Status
                            + " | input lots " + Fenvelor.General.GeneralState.Count(task.Inputs).ToString()
                            + ", output lots " + Fenvelor.General.GeneralState.Count(task.Outputs).ToString());
                    }
                }

                // When nothing at all was found, this message replaces the totals line.
                if (posts == 0 && spirits == 0 && haulerRecords == 0 && generals == 0)
                {
                    Report(output, "rbstat: nothing of this mod's within " + Round(radius) + " m.");
                    return;
                }

                Report(output, "rbstat: " + posts.ToString() + " shrine(s), " + spirits.ToString()
                    + " Herdwarden, Seedsower or Grovetender(s) within " + Round(radius) + " m.");
            }

            /// <summary>
            /// Builds one pipe-separated line. Each text getter goes through Safe, so a throwing
            /// getter prints a placeholder instead of aborting the whole report.
            /// </summary>
            private static string Describe(Fenvelor.Farming.FarmPost post, Vector3 centre)
            {
                StringBuilder line = new StringBuilder();
                line.Append("rbstat: ").Append(Safe(post.GetHoverName))
                    .Append(" @ ").Append(Offset(post.transform.position, centre));

                ZNetView view = post.GetComponent<ZNetView>();
                // Without a valid network view there is no ZDO to read, so Work shows OFF and the
                // line is flagged as not synchronised.
                bool synchronized = view && view.IsValid();
                line.Append(synchronized && Fenvelor.Farming.PostWork.Enabled(view.GetZDO())
                    ? " | Work: ON" : " | Work: OFF");
                if (!synchronized)
                    line.Append(" | not synchronised");

                line.Append(" | ").Append(Safe(post.CensusText));
                line.Append(" | ").Append(Safe(post.StorageText));
                line.Append(" | ").Append(Safe(post.SpiritText));

                // Crop diagnostics are appended with no separator, and only for synchronised posts
                // whose ZDO IsCropPost accepts.
                if (synchronized && Fenvelor.Farming.WorkerContext.IsCropPost(view.GetZDO()))
                    line.Append(Safe(() => Fenvelor.Planting.CropDiagnostics.Describe(post)));

                return line.ToString();
            }

            private static string Describe(Fenvelor.Farming.FarmSpirit spirit, Vector3 centre)
            {
                return "rbstat: " + Safe(() => spirit.Label)
                    + " @ " + Offset(spirit.transform.position, centre)
                    + " | " + Safe(spirit.PlayerStatus);
            }

            /// <summary>
            /// Null or empty text becomes '(none)' and newlines become '/', so each entry stays on
            /// one console line. Any exception becomes '(unavailable: TypeName)'.
            /// </summary>
            private static string Safe(Func<string> read)
            {
                try
                {
                    string text = read();
                    return string.IsNullOrEmpty(text) ? "(none)" : text.Replace('\n', '/');
                }
                catch (Exception ex)
                {
                    return "(unavailable: " + ex.GetType().Name + ")";
                }
            }
        }

        internal class FillCommand : ConsoleCommand
        {
            /// <summary>
            /// The fixed set for 'confirm' mode: each name adds 10 of that item per chest.
            /// </summary>
            private static readonly string[] Default = { "Wood", "Stone", "Coal", "Resin" };

            /// <summary>
            /// Candidate names for 'random' mode; any name without an ItemDrop prefab is skipped at
            /// fill time.
            /// </summary>
            private static readonly string[] Pool =
            {
                "Wood", "Stone", "Coal", "Resin", "FineWood", "RoundLog", "Flint",
                "LeatherScraps", "Feathers", "GreydwarfEye", "Chain", "Bronze",
                "Carrot", "Turnip", "Onion", "Barley", "Flax", "Raspberry",
                "Blueberries", "Mushroom", "Honey", "Thistle",
            };

            public override string Name => "rbfill";
            public override string Help => "Put test items in nearby chests. 'rbfill confirm [radius]' adds a fixed set; 'rbfill random [radius]' picks a few different items per chest; 'rbfill [radius]' previews.";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                Terminal output = context ?? Console.instance;
                if (!output) return;

                Player player = Player.m_localPlayer;
                if (!player)
                {
                    Report(output, "rbfill: no local player yet. Load a world first.");
                    return;
                }

                if (!ZNetScene.instance)
                {
                    Report(output, "rbfill: world is still loading.");
                    return;
                }

                if (!ParseArgs(args, "rbfill", output, out string mode, out float radius))
                    return;

                // ParseArgs accepts any word as the mode, so the allowed words are checked here.
                if (mode.Length > 0 && mode != "confirm" && mode != "random")
                {
                    Report(output, "rbfill: expected no argument, 'confirm' or 'random', not '" + mode + "'.");
                    return;
                }

                List<Container> chests = Nearby(player.transform.position, radius);

                // The preview reports the chest count even when it is zero and changes nothing.
                if (mode.Length == 0)
                {
                    Report(output, "rbfill: " + chests.Count.ToString() + " chest(s) within " + Round(radius)
                        + " m. 'rbfill confirm' adds " + string.Join(", ", Default)
                        + "; 'rbfill random' picks a few different items per chest. Existing contents are kept.");
                    return;
                }

                if (chests.Count == 0)
                {
                    Report(output, "rbfill: no chests within " + Round(radius) + " m.");
                    return;
                }

                bool random = mode == "random";
                int stacksTotal = 0, chestsDone = 0, skipped = 0;

                foreach (Container chest in chests)
                {
                    // A chest is skipped and counted in 'skipped' when its view is invalid, it is
                    // in use, ownership cannot be obtained or it has no inventory.
                    ZNetView view = chest.GetComponent<ZNetView>();
                    if (!view || !view.IsValid())
                    {
                        skipped++;
                        continue;
                    }

                    // Don't fight the game for a chest someone is looking into,
                    // and don't edit a chest we don't own.
                    if (chest.IsInUse())
                    {
                        skipped++;
                        continue;
                    }

                    if (!view.IsOwner())
                        view.ClaimOwnership();
                    // Ownership is checked again after the claim; a chest that is still not owned
                    // is skipped rather than edited.
                    if (!view.IsOwner())
                    {
                        skipped++;
                        continue;
                    }

                    Inventory inventory = chest.GetInventory();
                    if (inventory == null)
                    {
                        skipped++;
                        continue;
                    }

                    // Snapshot of the running total, so a chest counts as done only if this loop
                    // added at least one stack to it.
                    int before = stacksTotal;
                    List<string> items = random ? Pick() : new List<string>(Default);
                    foreach (string item in items)
                    {
                        // A name with no registered prefab, or with a prefab that lacks ItemDrop,
                        // is skipped without a message.
                        GameObject prefab = ZNetScene.instance.GetPrefab(item);
                        if (!prefab || !prefab.GetComponent<ItemDrop>())
                            continue;

                        // The integer Random.Range excludes its maximum, so random amounts run
                        // from 3 to 20; fixed mode always adds 10.
                        int amount = random ? UnityEngine.Random.Range(3, 21) : 10;
                        // A non-null result from AddItem counts as one added stack.
                        if (inventory.AddItem(item, amount, 1, 0, 0L, "", false, false) != null)
                            stacksTotal++;
                    }

                    if (stacksTotal > before)
                    {
                        chestsDone++;
                        // The chest is saved only when something was added to it.
                        chest.Save();
                    }
                }

                Report(output, "rbfill: added " + stacksTotal.ToString() + " stack(s) across " + chestsDone.ToString()
                    + " chest(s)" + (random ? " (random)" : "")
                    + (skipped > 0 ? ", skipped " + skipped.ToString() + " (open, or not owned)" : "") + ".");
            }

            /// <summary>
            /// Draws 3 to 5 distinct names, because Range(3, 6) excludes 6. Duplicates are rejected
            /// and redrawn, and the guard caps the loop at 64 draws, so the list can come back
            /// shorter than count.
            /// </summary>
            private static List<string> Pick()
            {
                var choice = new List<string>();
                int count = UnityEngine.Random.Range(3, 6);
                int guard = 0;
                while (choice.Count < count && guard++ < 64)
                {
                    string candidate = Pool[UnityEngine.Random.Range(0, Pool.Length)];
                    if (!choice.Contains(candidate))
                        choice.Add(candidate);
                }
                return choice;
            }

            /// <summary>
            /// Scans every loaded Container and keeps those within the radius by horizontal
            /// distance, the same test Within applies.
            /// </summary>
            private static List<Container> Nearby(Vector3 centre, float radius)
            {
                var found = new List<Container>();
                float bound = radius * radius;

                foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                {
                    if (!chest)
                        continue;
                    Vector3 delta = chest.transform.position - centre;
                    delta.y = 0f;
                    if (delta.sqrMagnitude <= bound)
                        found.Add(chest);
                }

                return found;
            }
        }

        internal class ResetCommand : ConsoleCommand
        {
            public override string Name => "rbreset";
            public override string Help => "Remove Fenvelor shrines, spirits and relays nearby for a clean test run. 'rbreset confirm [radius]' does it; 'rbreset [radius]' previews. Default 40 m.";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                Terminal output = context ?? Console.instance;
                if (!output) return;

                Player player = Player.m_localPlayer;
                if (!player)
                {
                    Report(output, "rbreset: no local player yet. Load a world first.");
                    return;
                }

                if (!ZNetScene.instance)
                {
                    Report(output, "rbreset: world is still loading.");
                    return;
                }

                if (!ParseArgs(args, "rbreset", output, out string mode, out float radius))
                    return;

                if (mode.Length > 0 && mode != "confirm")
                {
                    Report(output, "rbreset: expected no argument or 'confirm', not '" + mode + "'.");
                    return;
                }

                List<ZNetView> victims = Nearby(player.transform.position, radius);

                // The preview runs before the empty check, so it reports even zero matches and
                // removes nothing.
                if (mode != "confirm")
                {
                    Report(output, "rbreset: would remove " + victims.Count.ToString() + " Fenvelor object(s) within "
                        + Round(radius) + " m. Chests, buildings and terrain are left alone. This is PERMANENT - assignments and carried cargo go with them. Run 'rbreset confirm' to do it.");
                    return;
                }

                if (victims.Count == 0)
                {
                    Report(output, "rbreset: nothing of this mod's within " + Round(radius) + " m.");
                    return;
                }

                int removed = 0;
                foreach (ZNetView view in victims)
                {
                    // Each view is re-checked here, and invalid ones are passed over without being
                    // counted.
                    if (!view || !view.IsValid())
                        continue;

                    // Ownership is claimed before the object is handed to ZNetScene.Destroy.
                    if (!view.IsOwner())
                        view.ClaimOwnership();

                    // A failed destroy is logged as a warning and not counted, and the loop
                    // continues with the next object.
                    try
                    {
                        ZNetScene.instance.Destroy(view.gameObject);
                        removed++;
                    }
                    catch (Exception ex)
                    {
                        Jotunn.Logger.LogWarning("rbreset failed: " + ex.Message);
                    }
                }

                Report(output, "rbreset: removed " + removed.ToString() + " Fenvelor object(s) within " + Round(radius) + " m.");
            }

            /// <summary>
            /// Matches valid network views within the radius that carry any of the five listed mod
            /// components; chests, buildings and other objects never match.
            /// </summary>
            private static List<ZNetView> Nearby(Vector3 centre, float radius)
            {
                var found = new List<ZNetView>();
                float bound = radius * radius;

                foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                {
                    if (!view || !view.IsValid())
                        continue;

                    GameObject go = view.gameObject;
                    Vector3 delta = go.transform.position - centre;
                    delta.y = 0f;
                    if (delta.sqrMagnitude > bound)
                        continue;

                    if (go.GetComponent<Fenvelor.Farming.FarmPost>()
                        || go.GetComponent<Fenvelor.Farming.FarmSpirit>()
                        || go.GetComponent<Fenvelor.Planting.PlantingPost>()
                        || go.GetComponent<Fenvelor.Hauling.HaulerRelay>()
                        || go.GetComponent<Fenvelor.Hauling.HaulerRecord>())
                        found.Add(view);
                }
                return found;
            }
        }

        internal class DayCommand : ConsoleCommand
        {
            public override string Name => "rbday";
            public override string Help => "Skip to two hours after the next sunrise. 'rbday' does it; 'rbday <n>' skips n days ahead.";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                Terminal output = context ?? Console.instance;
                if (!output) return;

                if (!ZNet.instance || !EnvMan.instance)
                {
                    Report(output, "rbday: world is still loading.");
                    return;
                }

                // World time is changed only on the server; on a client the command reports this
                // and changes nothing.
                if (!ZNet.instance.IsServer())
                {
                    Report(output, "rbday: only the host can change world time.");
                    return;
                }

                // With no argument, the command moves one day ahead.
                int days = 1;
                if (args != null && args.Length > 0
                    && !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out days))
                {
                    Report(output, "rbday: '" + args[0] + "' is not a number of days.");
                    return;
                }

                if (days < 1 || days > 1000)
                {
                    Report(output, "rbday: days must be between 1 and 1000.");
                    return;
                }

                EnvMan env = EnvMan.instance;
                double length = env.m_dayLengthSec;
                // Every time offset below is a multiple of the day length, so a non-positive
                // length stops the command.
                if (length <= 0.0)
                {
                    Report(output, "rbday: day length is unavailable.");
                    return;
                }

                double now = ZNet.instance.GetTimeSeconds();
                // The day number is read at a time shifted back by 0.15 of a day length. For
                // example, with an 1800 s day the shift is 270 s, and the target is that day plus
                // 'days' at its morning start, plus 150 s.
                int today = env.GetDay(now - length * MorningFraction);
                double target = env.GetMorningStartSec(today + days) + length * (HoursPastSunrise / 24.0);

                // If the computed moment is not after now, the clock is left unchanged rather than
                // moved backwards.
                if (target <= now)
                {
                    Report(output, "rbday: that time has already passed; nothing changed.");
                    return;
                }

                // After the clock moves, the report gives the new day and the skipped world time
                // in minutes; a 3000 s jump reads '50 min'.
                ZNet.instance.SetNetTime(target);
                Report(output, "rbday: set to day " + env.GetDay(target).ToString()
                    + ", " + HoursPastSunrise.ToString("0", CultureInfo.InvariantCulture)
                    + " h after sunrise (" + ((target - now) / 60.0).ToString("0", CultureInfo.InvariantCulture)
                    + " min of world time skipped).");
            }
        }
    }
}
