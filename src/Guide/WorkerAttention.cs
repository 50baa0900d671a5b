/*
 * Turns a worker's raw status text into a short problem for the player plus what to do about it,
 * and separately decides whether activity text means the worker is idle. For tries matching in a
 * fixed order: an exact ordinal lookup in Exact, then a containment check for the Deephold
 * message, then the ordered prefixes in Starts, then a depot pattern. Anything that gets through
 * all of these yields null, meaning there is nothing to tell the player. Common problems are held
 * once as static Need objects, so many different statuses return the same instance. First applies
 * For across several statuses and returns the first one that maps.
 */
using System.Collections.Generic;

namespace Fenvelor.Guide
{
    internal static class WorkerAttention
    {
        internal enum State { Working, Idle, NeedsYou }

        /// <summary>
        /// Pairs a short title with an instruction. Both fields are readonly, so a Need never
        /// changes after it is built, and shared instances can be handed out to any number of
        /// callers.
        /// </summary>
        internal sealed class Need
        {
            internal readonly string Short;
            internal readonly string Do;
            internal Need(string shortText, string doText) { Short = shortText; Do = doText; }
            /// <summary>
            /// Supplies the separating period because Short has none of its own. For example,
            /// ChestFull gives "Chest full. Empty it or link another chest."
            /// </summary>
            internal string Text { get { return Short + ". " + Do; } }
        }

        /// <summary>
        /// Needs used by several statuses are created once here. The internal ones can also be
        /// reached from elsewhere in the assembly; the private ones reach callers only as return
        /// values of For.
        /// </summary>
        internal static readonly Need ChestFull = new Need("Chest full",
            "Empty it or link another chest.");
        internal static readonly Need NoChest = new Need("No chest linked",
            "Link a chest with the command wand.");
        internal static readonly Need CargoFull = new Need("Its cargo is full",
            "Open it and take some items.");
        internal static readonly Need Lost = new Need("A worker was lost",
            "Use a summoning stone on the shrine.");
        internal static readonly Need NoPickaxe = new Need("No pickaxe",
            "Hold a pickaxe and press Use on the shrine.");
        internal static readonly Need NoRoutes = new Need("No routes",
            "Open a Haulwright and set a pick-up and a drop-off.");
        private static readonly Need Ward = new Need("A ward is in the way",
            "Check your access to the ward.");
        private static readonly Need NoBaitNeed = new Need("No bait",
            "Put fishing bait in a linked chest.");
        private static readonly Need Blocked = new Need("Its way is blocked",
            "Clear the path or move the chest.");
        private static readonly Need Rejected = new Need("Nothing takes its cargo",
            "Change a drop-off filter or take it out.");
        internal static readonly Need NoItem = new Need("A Deephold has no item",
            "Put in one item to choose what it holds.");
        private static readonly Need Recipe = new Need("Recipe not available",
            "Pick another task for the station.");
        private static readonly Need Obliterator = new Need("Obliterator full",
            "Empty the obliterator.");
        private static readonly Need OutOfReach = new Need("Station or chest out of reach",
            "Move it closer or check the ward.");
        internal static readonly Need NoTasks = new Need("No stations set", "Open the Runekeeper and press Assign.");
        private static readonly Need Unfinished = new Need("Route not finished",
            "Set both its pick-up and its drop-off.");
        internal static readonly Need NoRoute = new Need("No route",
            "Ride it to a depot and press Record route.");
        private static readonly Need DestinationTask = new Need("Destination has no task",
            "Give the destination station a task.");

        /// <summary>
        /// Matching is ordinal, so case and the exact dash character count. "Flight path blocked —
        /// cargo retained" uses an em dash and "Outside connected hauling area - restore a relay"
        /// uses a hyphen, so a status written with the other dash misses this table. The table must
        /// come after the Need fields it refers to, because static initializers run in text order;
        /// moving it above them would store nulls. Each key must also stay unique, since a
        /// duplicate makes the collection initializer's Add throw during type initialization.
        /// </summary>
        private static readonly Dictionary<string, Need> Exact = new Dictionary<string, Need>(System.StringComparer.Ordinal)
        {
            { "Storage full", ChestFull },
            { "Flight path blocked", Blocked },
            { "Flight path blocked — cargo retained", Blocked },
            { "Vacant — offer to replace", Lost },

            { "Link shared storage with the command wand", NoChest },
            { "Tree section is protected by a ward; check access", Ward },
            { "Original source chest is outside its assigned area or access is denied", new Need("Can't use its chest", "Move it into the area or check the ward.") },
            { "Free carried slots for planting inputs", CargoFull },
            { "Free carried slots for assigned supplies", CargoFull },
            { "Retain captured tree cargo before releasing sections", CargoFull },
            { "Starter chest full; make room for planting seeds and reserves", new Need("Starter chest full", "Make room in it for seeds.") },
            { "Clear space beside the stump to release unfinished logs safely", new Need("Logs stuck", "Clear space beside the stump.") },
            { "Priority storage unavailable — check it or unlink it; cargo retained", new Need("Can't reach its first chest", "Check the chest or unlink it.") },

            { "Not assigned", Unfinished },
            { "Outside connected hauling area", new Need("Chest outside the hauling area", "Move it or build a relay near it.") },
            { "Outside connected hauling area - restore a relay", new Need("Outside the hauling area", "Rebuild the Haulwright relay.") },
            { "Access denied", new Need("No access to a chest", "Check the wards near it.") },
            { "No routes set", NoRoutes },
            { "No routes set - open the Haulwright to take its cargo", NoRoutes },
            { "No complete route - set each route's pick-up and drop-off", Unfinished },
            { "No complete route - set each route's pick-up and drop-off - open the Haulwright to take its cargo", Unfinished },
            { "No accepting destination", Rejected },
            { "Drop-off accepts none of the cargo", Rejected },
            { "Pick-up full or unavailable - return cargo retained", new Need("Can't return its cargo", "Make room in its pick-up chest.") },

            { "Fuel station inaccessible", new Need("No access to a station", "Check the wards near it.") },
            { "Fuel station path blocked", Blocked },
            { "Orebringer shrine inaccessible", new Need("No access to its shrine", "Check the Orebringer shrine's wards.") },
            { "Fit a pickaxe: hold one and press Use on the shrine", NoPickaxe },
            { "Pickaxe owner unknown — refit the pickaxe", NoPickaxe },
            { "Link an output chest with the command wand", NoChest },
            { "No output chest linked — cargo retained", NoChest },
            { "Area too dense to scan", new Need("Too much in range", "Make its radius smaller.") },
            { "Link a chest with the command wand", NoChest },
            { "No chest linked — catch retained", NoChest },
            { "No bait in the linked chests — put some in", NoBaitNeed },
            { "No water deep enough in range — move the shrine nearer the water or widen the radius", new Need("No water in range", "Move the shrine nearer the water.") },
            { "Cargo full of bait — take some out of the Netcaster", new Need("Its cargo is full of bait", "Open it and take some out.") },
            { "No chest linked — fuel retained", NoChest },
            { "No chest linked — items retained", NoChest },
            { "The linked chests' filters take nothing it finds", new Need("Chest filters take nothing", "Change a filter or link a chest.") },
            { "Fit a weapon: hold it and use the shrine", new Need("No weapon fitted", "Hold a weapon and use the shrine.") },
            { "Fit arrows for the bow: hold them and use the shrine", new Need("The bow has no arrows", "Hold arrows and use the shrine.") },
            { "Fit bolts for the crossbow: hold them and use the shrine", new Need("The crossbow has no bolts", "Hold bolts and use the shrine.") },
            { "No chest linked — materials retained", NoChest },
            { "Plans with nothing holding them up", new Need("Plans have nothing under them", "Plan or build what holds them up.") },
            { "A ward blocks the plans", new Need("A ward blocks some plans", "Check the wards near them.") },
            { "Plans where building isn't allowed", new Need("Plans in a no-build area", "Remove them with the measuring rod.") },

            { "Vacant - offer at home to replace", Nobody(LecternCatalog.Kind.Runekeeper) },
            { "Selected recipe is no longer available", Recipe },
            { "Recipe unavailable", Recipe },
            { "Retrieve incompatible tray items before changing task", new Need("Old ingredients in the tray", "Take them out of the tray.") },
            { "Retrieve incompatible carried ingredients", new Need("Old ingredients in its cargo", "Take them out of its cargo.") },
            { "Return or retrieve remaining cargo before changing station", new Need("Cargo in the way", "Take out its cargo.") },
            { "Station destroyed - retrieve remaining cargo", new Need("Station destroyed", "Take its cargo.") },
            { "Station level too low", new Need("Station level too low", "Upgrade the station.") },
            { "Too exposed", new Need("Station needs shelter", "Put a roof over the station.") },
            { "Destination needs an assigned crafting task", DestinationTask },
            { "Destination needs a configured crafting task", DestinationTask },
            { "Structure inaccessible or outside home area", OutOfReach },
            { "Destination inaccessible or outside home area", OutOfReach },
            { "Cannot reach structure", new Need("Can't reach a station or chest", "Clear the way to it.") },
            { "Station inaccessible", new Need("No access to the station", "Check the wards near it.") },
            { "Source inaccessible", new Need("No access to the source chest", "Check the wards near it.") },
            { "Obliteration blocked by unrelated contents", new Need("Obliterator has other items", "Empty the obliterator.") },
            { "Obliterator output capacity exceeded", Obliterator },
            { "Choose an ingredient alternative", new Need("Ingredient not chosen", "Open the station and pick one.") },
            { "Destination filtered", new Need("Destination's filter says no", "Change the chest's filter.") },
            { "Chest access denied; cargo retained", new Need("No access to a chest", "Check the wards near it.") },
            { "Chest is outside its depot area", new Need("Chest too far from the depot", "Move it within 30 m of the depot.") },
            { "Assigned depot is missing; cargo retained", new Need("Depot gone", "Build the depot again.") },
            { "Return to the assigned depot to resume freight", new Need("Away from its route", "Ride it back to its depot.") },
            { "Both assigned water depots must exist before freight starts.", new Need("Depot missing", "Build both depots of its route.") }
        };

        /// <summary>
        /// These are checked only after the exact and containment tests fail, and earlier entries
        /// win. Trailing spaces and colons are part of each prefix, so "No chest takes " needs a
        /// space after "takes". Each of these Needs is built once, so repeated matches return the
        /// same object.
        /// </summary>
        private static readonly System.ValueTuple<string, Need>[] Starts =
        {
            new System.ValueTuple<string, Need>("Destination rejects", new Need("Destination won't take it", "Pick another destination.")),
            new System.ValueTuple<string, Need>("Route blocked here", new Need("Route blocked", "Clear the water ahead.")),
            new System.ValueTuple<string, Need>("Add a drop-off chest at depot ", new Need("No drop-off chest", "Link one at the drop-off depot.")),
            new System.ValueTuple<string, Need>("No chest takes ", new Need("No chest takes its cargo", "Link one that does or change a filter.")),
            new System.ValueTuple<string, Need>("No Ember Charge in the linked chests", new Need("No Ember Charges", "Put Ember Charges in a linked chest.")),
            new System.ValueTuple<string, Need>("Bait suits no water in range: ", new Need("Bait suits no water here", "Use another bait or move the shrine.")),
            new System.ValueTuple<string, Need>("Fires need fuel: ", new Need("Fires need fuel", "Put their fuel in a linked chest.")),
            new System.ValueTuple<string, Need>("Plans need materials: ", new Need("Plans need materials", "Put them in a linked chest.")),
            new System.ValueTuple<string, Need>("Plans need a ", new Need("A plan needs a station near it", "Build or plan one near it.")),
        };

        /// <summary>
        /// Null or empty text counts as idle. The "Idle" test is a case-sensitive prefix match, so
        /// "Idle at home" is idle but "idle" is not. The other four phrases must match exactly,
        /// which means "Vacant" is idle but "Vacant — offer to replace" is not.
        /// </summary>
        internal static bool Idle(string activity)
        {
            return string.IsNullOrEmpty(activity) || activity.StartsWith("Idle", System.StringComparison.Ordinal)
                || activity == "Empty" || activity == "Vacant" || activity == "Waiting for plants"
                || activity == "Looking for work";
        }

        /// <summary>
        /// Unlike the shared fields, this builds a new Need on every call. A Runekeeper is sent
        /// back to its home station. Every other kind is named from its enum text, so Orebringer
        /// gives "Use an Orebringer summoning stone on the shrine."
        /// </summary>
        internal static Need Nobody(LecternCatalog.Kind kind)
        {
            if (kind == LecternCatalog.Kind.Runekeeper) return new Need("Runekeeper lost", "Use a summoning stone on its home station.");
            return new Need("None yet", "Use " + Article(kind) + " " + kind.ToString() + " summoning stone on the shrine.");
        }

        /// <summary>
        /// Only Orebringer gets "an". Every other kind gets "a", whatever letter its name starts
        /// with.
        /// </summary>
        private static string Article(LecternCatalog.Kind kind) { return kind == LecternCatalog.Kind.Orebringer ? "an" : "a"; }

        /// <summary>
        /// Returns null both for null or empty input and for text that no rule recognises, so
        /// callers cannot tell those two cases apart from the result.
        /// </summary>
        internal static Need For(string status)
        {
            if (string.IsNullOrEmpty(status)) return null;
            Need direct;
            // The exact lookup runs first, so a full-string match always wins over any prefix or
            // containment rule that would also fit.
            if (Exact.TryGetValue(status, out direct)) return direct;
            // This is a containment test, not an equality test, so the Deephold sentence is found
            // even when it is embedded in longer status text. It is checked before the prefixes.
            if (status.IndexOf("The Deephold has no item yet. Put one in to choose it.", System.StringComparison.Ordinal) >= 0) return NoItem;
            // Walks Starts in array order and returns the Need of the first prefix the status
            // begins with.
            foreach (var pair in Starts) if (status.StartsWith(pair.Item1, System.StringComparison.Ordinal)) return pair.Item2;
            // The status must begin with "Depot " and contain the phrase somewhere after the
            // start. For example, "Depot 2 storage is full or filtered" matches. Because the
            // status already starts with "Depot ", the phrase can never sit at index 0, so the ">
            // 0" test turns nothing away. A new Need is built on each match.
            if (status.StartsWith("Depot ", System.StringComparison.Ordinal) && status.IndexOf("storage is full or filtered", System.StringComparison.Ordinal) > 0)
                return new Need("Depot chests full", "Empty them or change their filters.");
            return null;
        }

        /// <summary>
        /// The order of the statuses decides the result. Null, empty and unrecognised entries are
        /// skipped, and enumeration stops at the first status that maps to a Need. An empty
        /// sequence, or one with nothing recognisable, gives null, and passing a null sequence
        /// throws when foreach starts.
        /// </summary>
        internal static Need First(IEnumerable<string> statuses)
        {
            foreach (var status in statuses)
            {
                Need need = For(status);
                if (need != null) return need;
            }
            return null;
        }
    }
}
