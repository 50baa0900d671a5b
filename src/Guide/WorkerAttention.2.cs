/*
 * Turns worker status and activity strings into short advice for the player, where each Need pairs
 * a short statement of the problem with what to do about it. For looks a status up in four steps
 * and returns null when none match: an exact ordinal key in a table, then a Deephold phrase found
 * anywhere in the text, then a short list of prefixes, and last a depot storage pattern. First
 * walks statuses in order and returns the advice for the earliest one that maps, so the order of
 * the sequence decides which problem is shown. Idle separately sorts activity text into idle or
 * busy.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using TMPro;
using Object = UnityEngine.Object;

namespace Fenvelor.Guide {
  internal static class WorkerAttention {
    /// <summary>
    /// These shared instances are reused, so every status mapped to one of them makes For return
    /// the same object.
    /// </summary>
    internal static readonly Need ChestFull =
      new Need("Chest full", "Empty it or link another chest.");
    internal static readonly Need NoChest =
      new Need("No chest linked", "Link a chest with the command wand.");
    internal static readonly Need CargoFull =
      new Need("Its cargo is full", "Open it and take some items.");
    internal static readonly Need Lost =
      new Need("A worker was lost", "Use a summoning stone on the shrine.");
    internal static readonly Need NoPickaxe =
      new Need("No pickaxe", "Hold a pickaxe and press Use on the shrine.");
    internal static readonly Need NoRoutes =
      new Need("No routes", "Open a Haulwright and set a pick-up and a drop-off.");
    internal static readonly Need NoItem =
      new Need("A Deephold has no item", "Put in one item to choose what it holds.");

    /// <summary>
    /// Builds a new Need on each call. A Runekeeper gets its own wording about its home station.
    /// Any other kind gets its enum name and article, so Orebringer gives "Use an Orebringer
    /// summoning stone on the shrine."
    /// </summary>
    internal static Need Nobody(LecternCatalog.Kind kind) {
      if (kind == LecternCatalog.Kind.Runekeeper)
        return new Need("Runekeeper lost", "Use a summoning stone on its home station.");
      return new Need("None yet", "Use " + Article(kind) + " " + kind + " summoning stone on the shrine.");
    }

    /// <summary>
    /// Only Orebringer takes "an". Every other kind gets "a".
    /// </summary>
    private static string Article(LecternCatalog.Kind kind) {
      return kind == LecternCatalog.Kind.Orebringer ? "an" : "a";
    }
    internal static readonly Need NoTasks =
      new Need("No stations set", "Open the Runekeeper and press Assign.");
    internal static readonly Need NoRoute =
      new Need("No route", "Ride it to a depot and press Record route.");

    /// <summary>
    /// These private needs can only be reached through the lookup in For.
    /// </summary>
    private static readonly Need Ward =
      new Need("A ward is in the way", "Check your access to the ward.");
    private static readonly Need Blocked =
      new Need("Its way is blocked", "Clear the path or move the chest.");
    private static readonly Need Rejected =
      new Need("Nothing takes its cargo", "Change a drop-off filter or take it out.");
    private static readonly Need Recipe =
      new Need("Recipe not available", "Pick another task for the station.");
    private static readonly Need Obliterator =
      new Need("Obliterator full", "Empty the obliterator.");
    private static readonly Need OutOfReach =
      new Need("Station or chest out of reach", "Move it closer or check the ward.");
    private static readonly Need Unfinished =
      new Need("Route not finished", "Set both its pick-up and its drop-off.");

    private static readonly Need DestinationTask =
      new Need("Destination has no task", "Give the destination station a task.");

    /// <summary>
    /// Static initializers run in text order, so every Need used in this table must be declared
    /// above it or the entry would hold null. Adding a duplicate key would make the collection
    /// initializer throw, which breaks type initialization. Keys are compared ordinally, so case
    /// and punctuation must match exactly. That is why statuses differing only in an em dash or a
    /// hyphen, or in a trailing clause, each need their own entry.
    /// </summary>
    private static readonly Dictionary<string, Need> Exact =
      new Dictionary<string, Need>(StringComparer.Ordinal) {
        { "Storage full", ChestFull },
        { "Flight path blocked", Blocked },
        { "Flight path blocked — cargo retained", Blocked },
        { "Vacant — offer to replace", Lost },
        { "Link shared storage with the command wand", NoChest },
        { "Tree section is protected by a ward; check access", Ward },
        { "Original source chest is outside its assigned area or access is denied",
          new Need("Can't use its chest", "Move it into the area or check the ward.") },
        { "Free carried slots for planting inputs", CargoFull },
        { "Free carried slots for assigned supplies", CargoFull },
        { "Retain captured tree cargo before releasing sections", CargoFull },
        { "Starter chest full; make room for planting seeds and reserves",
          new Need("Starter chest full", "Make room in it for seeds.") },
        { "Clear space beside the stump to release unfinished logs safely",
          new Need("Logs stuck", "Clear space beside the stump.") },
        { "Priority storage unavailable — check it or unlink it; cargo retained",
          new Need("Can't reach its first chest", "Check the chest or unlink it.") },
        { "Not assigned", Unfinished },
        { "Outside connected hauling area",
          new Need("Chest outside the hauling area", "Move it or build a relay near it.") },
        { "Outside connected hauling area - restore a relay",
          new Need("Outside the hauling area", "Rebuild the Haulwright relay.") },
        { "Access denied",
          new Need("No access to a chest", "Check the wards near it.") },
        { "No routes set", NoRoutes },
        { "No routes set - open the Haulwright to take its cargo", NoRoutes },
        { "No complete route - set each route's pick-up and drop-off", Unfinished },
        { "No complete route - set each route's pick-up and drop-off - open the Haulwright to take its cargo", Unfinished },
        { "No accepting destination", Rejected },
        { "Drop-off accepts none of the cargo", Rejected },
        { "Pick-up full or unavailable - return cargo retained",
          new Need("Can't return its cargo", "Make room in its pick-up chest.") },
        { "Fuel station inaccessible",
          new Need("No access to a station", "Check the wards near it.") },
        { "Fuel station path blocked", Blocked },
        { "Orebringer shrine inaccessible",
          new Need("No access to its shrine", "Check the Orebringer shrine's wards.") },
        { "Fit a pickaxe: hold one and press Use on the shrine", NoPickaxe },
        { "Pickaxe owner unknown — refit the pickaxe", NoPickaxe },
        { "Link an output chest with the command wand", NoChest },
        { "No output chest linked — cargo retained", NoChest },
        { "Area too dense to scan",
          new Need("Too much in range", "Make its radius smaller.") },
        { "Vacant - offer at home to replace", Nobody(LecternCatalog.Kind.Runekeeper) },
        { "Selected recipe is no longer available", Recipe },
        { "Recipe unavailable", Recipe },
        { "Retrieve incompatible tray items before changing task",
          new Need("Old ingredients in the tray", "Take them out of the tray.") },
        { "Retrieve incompatible carried ingredients",
          new Need("Old ingredients in its cargo", "Take them out of its cargo.") },
        { "Return or retrieve remaining cargo before changing station",
          new Need("Cargo in the way", "Take out its cargo.") },
        { "Station destroyed - retrieve remaining cargo",
          new Need("Station destroyed", "Take its cargo.") },
        { "Station level too low",
          new Need("Station level too low", "Upgrade the station.") },
        { "Too exposed",
          new Need("Station needs shelter", "Put a roof over the station.") },
        { "Destination needs an assigned crafting task", DestinationTask },
        { "Destination needs a configured crafting task", DestinationTask },
        { "Structure inaccessible or outside home area", OutOfReach },
        { "Destination inaccessible or outside home area", OutOfReach },
        { "Cannot reach structure", new Need("Can't reach a station or chest", "Clear the way to it.") },
        { "Station inaccessible", new Need("No access to the station", "Check the wards near it.") },
        { "Source inaccessible", new Need("No access to the source chest", "Check the wards near it.") },
        { "Obliteration blocked by unrelated contents",
          new Need("Obliterator has other items", "Empty the obliterator.") },
        { "Obliterator output capacity exceeded", Obliterator },
        { "Choose an ingredient alternative",
          new Need("Ingredient not chosen", "Open the station and pick one.") },
        { "Destination filtered",
          new Need("Destination's filter says no", "Change the chest's filter.") },
        { "Chest access denied; cargo retained",
          new Need("No access to a chest", "Check the wards near it.") },
        { "Chest is outside its depot area",
          new Need("Chest too far from the depot", "Move it within 30 m of the depot.") },
        { "Assigned depot is missing; cargo retained",
          new Need("Depot gone", "Build the depot again.") },
        { "Return to the assigned depot to resume freight",
          new Need("Away from its route", "Ride it back to its depot.") },
        { "Both assigned water depots must exist before freight starts.",
          new Need("Depot missing", "Build both depots of its route.") }
      };

    /// <summary>
    /// These are tested in array order and the first matching prefix wins. The trailing space in
    /// "No chest takes " is part of the prefix.
    /// </summary>
    private static readonly (string Start, Need Need)[] Starts = new[] {
      ("Destination rejects",
        new Need("Destination won't take it", "Pick another destination.")),
      ("Route blocked here", new Need("Route blocked", "Clear the water ahead.")),
      ("No chest takes ",
        new Need("No chest takes its cargo", "Link one that does or change a filter."))
    };

    /// <summary>
    /// Returns null for null or empty input, so callers must handle a missing Need.
    /// </summary>
    internal static Need For(string status) {
      if (string.IsNullOrEmpty(status)) return null;
      Need need;
      // The exact table is checked first, so an exact key always wins over the looser checks
      // below.
      if (Exact.TryGetValue(status, out need)) return need;
      // The Deephold phrase may sit anywhere in the status, including at its start, because the
      // test is >= 0.
      if (status.IndexOf("The Deephold has no item yet. Put one in to choose it.", StringComparison.Ordinal) >= 0) return NoItem;
      // Reached only when no exact key or Deephold phrase matched.
      foreach (var pair in Starts)
        if (status.StartsWith(pair.Start, StringComparison.Ordinal)) return pair.Need;
      // Both parts must hold. For example, "Depot North storage is full or filtered" matches. The
      // index test is > 0, but the phrase can't sit at 0 anyway because the text has to start with
      // "Depot ". Each match returns a fresh Need instance.
      if (status.StartsWith("Depot ", StringComparison.Ordinal) &&
          status.IndexOf("storage is full or filtered", StringComparison.Ordinal) > 0)
        return new Need("Depot chests full", "Empty them or change their filters.");
      // Any status the checks above don't recognise yields null, so First moves on to the next
      // worker.
      return null;
    }

    // The first worker that says something wants your attention.
    internal static Need First(IEnumerable<string> statuses) {
      // Statuses with no mapping, null included, give null from For and are passed over.
      // Enumeration stops at the first hit, so later items in a lazy sequence are never produced.
      foreach (string status in statuses) {
        Need need = For(status);
        if (need != null) return need;
      }
      // Reached for an empty sequence or when no status maps to a Need.
      return null;
    }

    // Idle, rather than busy. A worker that cannot say what it does is idle.
    internal static bool Idle(string activity) {
      // Null or empty text counts as idle. "Idle" is matched as a case-sensitive prefix, so "Idle
      // at home" is idle but "idle" is not. The other four values must match in full.
      return string.IsNullOrEmpty(activity) ||
        activity.StartsWith("Idle", StringComparison.Ordinal) ||
        activity == "Empty" || activity == "Vacant" ||
        activity == "Waiting for plants" || activity == "Looking for work";
    }

    internal enum State { Working, Idle, NeedsYou }

    // Saying what to do rather than what went wrong.
    internal sealed class Need {
      /// <summary>
      /// Short has no trailing period, because Text adds one when joining.
      /// </summary>
      internal readonly string Short;
      /// <summary>
      /// This is the instruction part. The entries in this file end it with a period.
      /// </summary>
      internal readonly string Do;
      internal Need(string shortText, string doText) {
        Short = shortText;
        Do = doText;
      }
      /// <summary>
      /// Joins the two parts, so ChestFull reads "Chest full. Empty it or link another chest."
      /// </summary>
      internal string Text { get { return Short + ". " + Do; } }
    }
  }
}
