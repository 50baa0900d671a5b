/*
 * Three cheat console commands work on the local player: one empties the carried inventory, one
 * destroys dropped items within a horizontal radius, and one matures healthy crops within a
 * radius. Every Run first needs a terminal and a local player, then either reports what it found
 * or, given 'confirm', acts on it. The sweep and grow commands read their arguments through
 * ParseArgs, while the inventory command checks its single word itself. Report is the one output
 * path, writing to the terminal and the log alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Logger = Jotunn.Logger;
using UnityEngine;

namespace Fenvelor.Diagnostics;
// Console commands for getting a test world out of a stuck state.
//
// They are the same shape on purpose. Each lists what it would touch and only does
// anything when typed a second time with the word 'confirm'.
internal static class DevWorldCommands
{
    /// <summary>
    /// Preview and confirm runs of rbsweep and rbgrow use this radius in metres when no number is
    /// given; both help strings repeat it as text, so they need changing together with it.
    /// </summary>
    internal const float DefaultRadius = 40f;

    /// <summary>
    /// Reads the shared '[confirm] [radius]' arguments or a lone '[radius]', reporting and
    /// returning false on the first bad one. No arguments means preview mode at the default
    /// radius. The radius is checked before the mode, so a bad radius is the error shown.
    /// </summary>
    static bool ParseArgs(string[] args, string name, Terminal terminal, out string mode, out float radius)
    {
        // Only the first word decides the mode. It is trimmed and lower-cased, so ' Confirm '
        // matches, and words past the second are ignored.
        mode = args is { Length: > 0 } ? args[0].Trim().ToLowerInvariant() : "";
        radius = DefaultRadius;
        // The invariant culture makes "12.5" parse the same way whatever the machine's locale.
        // A first word that is a number is the radius of a preview.
        if (float.TryParse(mode, NumberStyles.Float, CultureInfo.InvariantCulture, out var first))
        {
            // With a number first, the second word is never looked at: 'rbsweep 12 confirm' is a
            // 12 m preview, not a sweep.
            mode = "";
            radius = first;
        }
        else if (args is { Length: > 1 } && !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
        {
            // A failed TryParse has already overwritten radius with 0, but returning false here
            // means that value is never used.
            Report(terminal, $"{name}: '{args[1]}' is not a radius.");
            return false;
        }

        // TryParse accepts the invariant 'NaN' and 'Infinity' words, and NaN fails both range
        // comparisons, so the explicit checks are what stop 'rbsweep NaN' from passing. As an
        // example, 'rbsweep confirm 300' reaches here with radius 300 and is refused as above 200.
        if (float.IsNaN(radius) || float.IsInfinity(radius) || radius is < MinRadius or > MaxRadius)
        {
            Report(terminal, $"{name}: radius must be between {Round(MinRadius)} and {Round(MaxRadius)}.");
            return false;
        }

        // Any other first word, such as 'yes', ends the command without a preview.
        if (mode.Length > 0 && mode != Confirm)
        {
            Report(terminal, $"{name}: expected no argument or '{Confirm}', not '{mode}'.");
            return false;
        }

        return true;
    }

    const float MinRadius = 5f;
    const float MaxRadius = 200f;
    const string Confirm = "confirm";

    /// <summary>
    /// Formats a whole-metre figure for messages, so 5 becomes "5" and 40 becomes "40" whatever the
    /// locale.
    /// </summary>
    static string Round(float value) => value.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes to the terminal when one is passed, and always to the mod log, so every outcome can
    /// also be read back from the log.
    /// </summary>
    static void Report(Terminal context, string message)
    {
        context?.AddString(message);
        Logger.LogInfo(message);
    }

    /// <summary>
    /// Inventory clearing takes only an optional 'confirm' and no radius, so it checks its one word
    /// itself instead of calling ParseArgs.
    /// </summary>
    internal class ClearInventoryCommand : ConsoleCommand
    {
        public override string Name => "rbclearinv";
        public override string Help => "Empty your carried inventory. 'rbclearinv confirm' does it; 'rbclearinv' reports what would go.";
        public override bool IsCheat => true;
        public override bool IsNetwork => false; // one player's inventory; nothing for a dedicated host to run
        public override void Run(string[] args, Terminal context)
        {
            // Falls back to the main console when run without a terminal. With neither, the
            // command stops without even logging.
            var terminal = context ?? Console.instance;
            if (!terminal)
                return;
            var player = Player.m_localPlayer;
            if (!player)
            {
                Report(terminal, "rbclearinv: no local player yet. Load a world first.");
                return;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                Report(terminal, "rbclearinv: inventory unavailable.");
                return;
            }

            // The stack count is read before the mode check so that a preview can report it. On
            // confirm, the same number is reported as destroyed.
            var held = inventory.GetAllItems().Count;
            var mode = args is { Length: > 0 } ? args[0].Trim().ToLowerInvariant() : "";
            if (mode.Length > 0 && mode != Confirm)
            {
                Report(terminal, $"rbclearinv: expected no argument or '{Confirm}', not '{mode}'.");
                return;
            }

            if (mode != Confirm)
            {
                Report(terminal, $"rbclearinv: would destroy {held} stacks. This is PERMANENT and drops nothing on the ground. Run 'rbclearinv confirm' to do it.");
                return;
            }

            // Emptiness is only checked once confirmed, so a preview of an empty inventory reports
            // 'would destroy 0 stacks' instead.
            if (held == 0)
            {
                Report(terminal, "rbclearinv: inventory is already empty.");
                return;
            }

            // Put worn items down first. The final RemoveAll is what clears the grid
            // either way.
            try
            {
                // A failure here is logged as a warning and does not stop the clearing.
                player.UnequipAllItems();
            }
            catch (Exception failure)
            {
                Logger.LogWarning($"rbclearinv unequip failed: {failure.Message}");
            }

            // Removed outright, so nothing is dropped under the player.
            inventory.RemoveAll();
            Report(terminal, $"rbclearinv: destroyed {held} stacks.");
        }
    }

    internal class ClearGroundCommand : ConsoleCommand
    {
        public override string Name => "rbsweep";
        public override string Help => "Remove dropped items on the ground nearby. 'rbsweep confirm [radius]' does it; 'rbsweep [radius]' reports what would go. Default radius 40 m.";
        public override bool IsCheat => true;
        public override bool IsNetwork => false;
        public override void Run(string[] args, Terminal context)
        {
            var terminal = context ?? Console.instance;
            if (!terminal)
                return;
            var player = Player.m_localPlayer;
            if (!player)
            {
                Report(terminal, "rbsweep: no local player yet. Load a world first.");
                return;
            }

            // ZNetScene is needed later to destroy the drops, so the command stops before parsing
            // arguments if it is missing.
            if (!ZNetScene.instance)
            {
                Report(terminal, "rbsweep: world is still loading.");
                return;
            }

            if (!ParseArgs(args, "rbsweep", terminal, out var mode, out var radius))
                return;

            // The drops are gathered once, and the same list serves both the preview count and the
            // confirmed destruction.
            var drops = NearbyDrops(player.transform.position, radius);
            if (mode != Confirm)
            {
                Report(terminal, $"rbsweep: would destroy {drops.Count} dropped stacks within {Round(radius)} m{Describe(drops)}. Run 'rbsweep {Confirm}' to do it.");
                return;
            }

            if (drops.Count == 0)
            {
                Report(terminal, $"rbsweep: nothing dropped within {Round(radius)} m.");
                return;
            }

            // Counts only destroys that returned without throwing, and skips missing drops, so the
            // final figure can be lower than the preview's count.
            var cleared = 0;
            foreach (var drop in drops)
            {
                // A drop that is gone, or whose network view is no longer valid, is skipped and
                // left out of the count.
                if (!drop || !drop.m_nview || !drop.m_nview.IsValid())
                    continue;
                // Ownership first: only the owner can destroy a networked object.
                if (!drop.m_nview.IsOwner())
                    drop.m_nview.ClaimOwnership();
                // Each destroy has its own try, so a failing drop is logged and the rest are still
                // removed.
                try
                {
                    ZNetScene.instance.Destroy(drop.gameObject);
                    cleared++;
                }
                catch (Exception failure)
                {
                    Logger.LogWarning($"rbsweep failed: {failure.Message}");
                }
            }

            Report(terminal, $"rbsweep: destroyed {cleared} dropped stacks within {Round(radius)} m.");
        }

        /// <summary>
        /// Scans every active ItemDrop and keeps those whose horizontal distance from centre is
        /// within radius, ignoring height. Squared lengths avoid a square root: at radius 40 the
        /// limit is 1600, so a drop 30 m east and 30 m north (1800) is left out, while one 30 m
        /// east and 20 m north (1300) is kept.
        /// </summary>
        static List<ItemDrop> NearbyDrops(Vector3 centre, float radius)
        {
            var found = new List<ItemDrop>();
            var limit = radius * radius;
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (!drop || !drop.m_nview || !drop.m_nview.IsValid())
                    continue;
                var delta = drop.transform.position - centre;
                delta.y = 0f;
                if (delta.sqrMagnitude > limit)
                    continue;
                found.Add(drop);
            }

            return found;
        }

        /// <summary>
        /// Builds the preview suffix from up to five distinct, non-empty item names in list order.
        /// The ', ...' mark is added whenever there are more drops than names, so three drops of
        /// the same item show one name followed by ', ...'.
        /// </summary>
        static string Describe(List<ItemDrop> drops)
        {
            if (drops.Count == 0)
                return "";
            var names = new List<string>();
            foreach (var drop in drops)
            {
                var name = drop.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(name) && !names.Contains(name))
                    names.Add(name);
                if (names.Count == 5)
                    break;
            }

            // Returns an empty string when no drop had a name, so the message then ends at the
            // radius.
            return names.Count == 0 ? "" : $" ({string.Join(", ", names)}{(drops.Count > names.Count ? ", ..." : "")})";
        }
    }

    /// <summary>
    /// Only plants whose status is Healthy are touched. The rest are counted, and their statuses
    /// are listed so the reason they are skipped shows in the messages.
    /// </summary>
    internal class GrowCommand : ConsoleCommand
    {
        public override string Name => "rbgrow";
        public override string Help => "Finish growing planted crops nearby. 'rbgrow confirm [radius]' does it; 'rbgrow [radius]' reports what would grow. Default radius 40 m.";
        public override bool IsCheat => true;
        public override bool IsNetwork => false;
        public override void Run(string[] args, Terminal context)
        {
            var terminal = context ?? Console.instance;
            if (!terminal)
                return;
            var player = Player.m_localPlayer;
            if (!player)
            {
                Report(terminal, "rbgrow: no local player yet. Load a world first.");
                return;
            }

            // ZNet supplies the world clock used to backdate planting, so the command waits until
            // it exists.
            if (!ZNet.instance)
            {
                Report(terminal, "rbgrow: world is still loading.");
                return;
            }

            if (!ParseArgs(args, "rbgrow", terminal, out var mode, out var radius))
                return;

            // Survey fills both lists in one scan. Healthy plants are the ones acted on, and
            // blocked ones only feed the messages.
            var healthy = new List<Plant>();
            var blocked = new List<Plant>();
            Survey(player.transform.position, radius, healthy, blocked);

            if (mode != Confirm)
            {
                Report(terminal, $"rbgrow: would finish {healthy.Count} plant(s) within {Round(radius)} m.");
                if (blocked.Count > 0)
                    Report(terminal, $"rbgrow: {blocked.Count} cannot grow and would be left alone{Reasons(blocked)}.");
                return;
            }

            if (healthy.Count == 0)
            {
                Report(terminal, $"rbgrow: nothing ready to grow within {Round(radius)} m.{(blocked.Count > 0 ? $" {blocked.Count} blocked plant(s){Reasons(blocked)}." : "")}");
                return;
            }

            var advanced = 0;
            foreach (var plant in healthy)
            {
                if (!plant || !plant.m_nview || !plant.m_nview.IsValid())
                    continue;
                if (!plant.m_nview.IsOwner())
                    plant.m_nview.ClaimOwnership();
                // Unlike the sweep, ownership is checked again after claiming, and a plant still
                // owned elsewhere is skipped, because its stored planting time is written below.
                if (!plant.m_nview.IsOwner())
                    continue;
                try
                {
                    var zdo = plant.m_nview.GetZDO();
                    if (zdo == null)
                        continue;
                    // Rewind the planting stamp by one full growth period and force
                    // the next Plant.UpdatePlant pass, which then matures the crop
                    // under the game's own growth rules.
                    var period = plant.GetGrowTime() + 1.0;
                    // The stamp is stored as DateTime ticks with a one-second margin past the grow
                    // time. A plant with a 3000 s grow time gets a planting time 3001 s before the
                    // current world time.
                    zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddSeconds(-period).Ticks);
                    plant.m_updateTime = 0f;
                    // The count rises once the new time is written. The crop itself only changes
                    // on its later update, as the final message says.
                    advanced++;
                }
                catch (Exception failure)
                {
                    Logger.LogWarning($"rbgrow failed: {failure.Message}");
                }
            }

            Report(terminal, $"rbgrow: matured {advanced} plant(s) within {Round(radius)} m. They finish on their next growth tick.");
            if (blocked.Count > 0)
                Report(terminal, $"rbgrow: left {blocked.Count} blocked plant(s) alone{Reasons(blocked)}.");
        }

        /// <summary>
        /// Applies the same horizontal, squared-distance test as the sweep to every active Plant,
        /// and each plant in range goes into exactly one of the two lists.
        /// </summary>
        static void Survey(Vector3 centre, float radius, List<Plant> healthy, List<Plant> blocked)
        {
            var limit = radius * radius;
            foreach (var plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                if (!plant || !plant.m_nview || !plant.m_nview.IsValid())
                    continue;
                var delta = plant.transform.position - centre;
                delta.y = 0f;
                if (delta.sqrMagnitude > limit)
                    continue;
                if (plant.m_status == Plant.Status.Healthy)
                    healthy.Add(plant);
                else
                    // Any plant whose status is not healthy is left alone.
                    blocked.Add(plant);
            }
        }

        /// <summary>
        /// Lists up to four distinct status names, taken from the enum's own member names, in the
        /// order first met. An empty list yields an empty string.
        /// </summary>
        static string Reasons(List<Plant> blocked)
        {
            var found = new List<string>();
            foreach (var plant in blocked)
            {
                var reason = plant.m_status.ToString();
                if (!found.Contains(reason))
                    found.Add(reason);
                if (found.Count == 4)
                    break;
            }

            return found.Count == 0 ? "" : $" ({string.Join(", ", found)})";
        }
    }
}
