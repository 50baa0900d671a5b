/*
 * Turns the internal reason strings that workers report into short player-facing text. Say tries
 * the steps below in a fixed order, and the first one that applies gives the result. A null or
 * empty reason is returned as given. Next comes an exact, case-sensitive lookup in the Words
 * table. A "Companion blocked: " prefix makes Say call itself on the inner reason. After that,
 * Starts and Ends swap one known head or tail phrase. Finally, keyword families fold any remaining
 * internal vocabulary into a few shared messages. The class reads only its constant tables and
 * stores nothing between calls, so call order does not matter.
 */
using System;
using System.Linq;
using System.Text;

namespace Fenvelor.Farming;

/// <summary>
/// Plain-language copy for the workers' status. It restates the internal reasons their workflows
/// produce in words for the player rather than the fixer.
/// </summary>
internal static class PlainStatus
{
    /// <summary>
    /// In this class, Words maps many exact synchronizing and missing-record reasons to this text.
    /// It is also the fallback for any unmapped reason that contains "synchroniz" or "ownership".
    /// That check runs before every other family, so a reason that mentions both "ownership" and
    /// "journal" gets this text, not Recovering.
    /// </summary>
    internal const string Loading = "Still loading — stay nearby";
    /// <summary>
    /// Words maps every exact "outcome unresolved" reason here. It is also the fallback for
    /// unmapped reasons that contain journal, retained, recovery, transaction, outcome or evidence.
    /// Because "retained" alone is enough, an unmapped reason such as "Gate closed; cargo retained"
    /// ends up here.
    /// </summary>
    internal const string Recovering = "Recovering after an interruption; items are kept";
    /// <summary>
    /// Words maps the exact native log geometry reason here. Say also returns this text for
    /// unmapped reasons that start with Unsupported, Invalid or "Native ", or that contain native,
    /// definition, prefab or hierarchy. Those checks run after the Recovering family, so a reason
    /// that also says "retained" never reaches this text.
    /// </summary>
    internal const string Stuck = "Can't handle this one; nothing is lost";
    /// <summary>
    /// Words maps the exact reasons about settling a previous shared allocation or a companion's
    /// transfer here. It is also the fallback for unmapped reasons that contain allocation,
    /// reconcile or reserves.
    /// </summary>
    internal const string Sorting = "Sorting seeds with the other worker";
    /// <summary>
    /// Only exact Words entries map here. These are a source chest reserved by another worker,
    /// another worker settling a chest or container, and "Waiting for chest turn". No keyword
    /// family returns this text.
    /// </summary>
    internal const string Turn = "Waiting its turn at the chest";
    /// <summary>
    /// Words maps the three exact "link changed" reasons here, for starter links and source links.
    /// No keyword family returns this text.
    /// </summary>
    internal const string Replan = "Chests changed — planning again";
    /// <summary>
    /// Words maps both exact "were taken; planning again" reasons here, one for reserve items and
    /// one for planting inputs.
    /// </summary>
    internal const string Taken = "Seeds were taken from the chest — planning again";
    /// <summary>
    /// All four exact "Searching more ground for ..." reasons share this text. That covers supplied
    /// and carried items, and tree seeds as well as other planting supplies.
    /// </summary>
    internal const string Room = "Looking for room to plant";
    /// <summary>
    /// The exact harvest-target reason mentions "journal", so without its Words entry it would fall
    /// to the Recovering family. The exact lookup runs first, so it gets this text instead.
    /// </summary>
    internal const string Gone = "That plant is gone; finding another";
    /// <summary>
    /// "Work disabled - idle at shrine" and "Work OFF" share this text. "Work OFF - configure
    /// tasks" is a separate key with its own longer text, because the lookup matches whole strings.
    /// </summary>
    internal const string WorkOff = "Work is off";
    /// <summary>
    /// The three "Finishing current job/action/section; Work OFF next" reasons all map here. Each
    /// one is a separate exact key.
    /// </summary>
    internal const string Stopping = "Finishing this job, then stopping";
    internal const string Moving = "Finishing a move — come closer";
    /// <summary>
    /// Words maps both exact "cancelled before ... item(s) changes" reasons here, one for transfers
    /// and one for operations.
    /// </summary>
    internal const string Cancelled = "Move cancelled; nothing changed";
    /// <summary>
    /// "Applying updated settings", "Applying task settings" and "Settings pending" all map here.
    /// </summary>
    internal const string Changes = "Applying your changes";
    /// <summary>
    /// The three "Collecting ... output" reasons (station, completed and emitted) share this text.
    /// </summary>
    internal const string Made = "Collecting what's made";
    /// <summary>
    /// "Chest owner unavailable", "Chest filter unavailable" and "Waiting for chest owner" map
    /// here.
    /// </summary>
    internal const string ChestLoading = "Chest still loading — stay nearby";
    /// <summary>
    /// In Words, the "cargo retained" station-inventory reason uses this constant. The "transaction
    /// retained" variant maps to the same words, written out as a literal.
    /// </summary>
    internal const string StationLoading = "Station still loading — stay nearby; items are kept";
    /// <summary>
    /// The exact flight-path reason ends in "cargo retained". Without its Words entry it would fall
    /// to the Recovering family rather than to this text.
    /// </summary>
    internal const string Blocked = "The way is blocked; items are kept";
    /// <summary>
    /// This is the target of the em-dash key "Vacant — offer to replace". The hyphen key "Vacant -
    /// offer at home to replace" is a different string under ordinal lookup, and it maps to its own
    /// text that names the home station.
    /// </summary>
    internal const string Lost = "Lost — use a summoning stone on the shrine to replace it";

    /// <summary>
    /// Say checks this prefix only after the exact lookup misses. Say then runs on the rest of the
    /// reason, so head, tail and family rules apply to the inner part. For example, "Companion
    /// blocked: Tree is reserved by another worker" becomes "Waiting for the other worker: another
    /// worker has this tree". Nested prefixes recurse once per copy, and a bare prefix with nothing
    /// after it yields "Waiting for the other worker: ".
    /// </summary>
    private const string Companion = "Companion blocked: ";

    /// <summary>The exact farming reasons, mapped whole.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Words =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["Source chest ownership is synchronizing"]                     = Loading,
            ["Source chest is reserved by another worker"]                  = Turn,
            ["Planting save data unavailable; journal retained"]            = Loading,
            ["Plant creation outcome unresolved; input journal retained"]   = Recovering,
            ["Link shared storage with the command wand"]                   = "Link a chest with the command wand",
            ["Close the source chest to resume"]                            = "Close the chest to resume",
            ["Work target is unloaded; approach the shrine and linked chests"] = "Too far away — come closer to the shrine and its chests",
            ["Tree section is protected by a ward; check access"]           = "A ward protects this tree — check your access",
            ["Tree preparation is synchronizing"]                           = Loading,
            ["Tree is reserved by another worker"]                          = "Another worker has this tree",
            ["Tree is no longer available"]                                 = "That tree is gone; finding another",
            ["Tree base ground is unavailable; stay near the tree"]         = "Tree still loading — stay near it",
            ["Tree base ground is unavailable; saved tree retained"]        = "Tree still loading — stay near it",
            ["Starter link changed; planning again"]                        = Replan,
            ["Source link changed; rerouting reserves"]                     = Replan,
            ["Source link changed; planning again"]                         = Replan,
            ["Shrine is reserved by another operation"]                     = "Shrine is busy — waiting",
            ["Sharing suitable planting ground between crop families"]      = "Sharing ground between crop types",
            ["No suitable clear ground; cultivate ground inside the crop area"] = "No cultivated ground — use the cultivator inside the crop area",
            ["No suitable vacant crop plots; waiting for harvest or more cultivated ground"] = "No free spots to plant — waiting for a harvest or more cultivated ground",
            ["Shared supply allocation changed; planning again"]            = "Seeds changed — planning again",
            ["Shared harvest divided; preparing planting supplies"]         = "Getting seeds ready to plant",
            ["Settling the previous shared allocation"]                     = Sorting,
            ["Selected plant is no longer ready or available"]              = Gone,
            ["Seedsower shrine ownership is synchronizing"]                 = Loading,
            ["Searching more ground for supplied tree seeds"]               = Room,
            ["Searching more ground for supplied planting inputs"]          = Room,
            ["Searching more ground for carried tree seeds"]                = Room,
            ["Searching more ground for carried planting supplies"]         = Room,
            ["Reserve items were taken; planning again"]                    = Taken,
            ["Planting inputs were taken; planning again"]                  = Taken,
            ["Preparing shared planting supplies"]                          = "Getting seeds ready to plant",
            ["Planting supplies changed; rebuilding the batch"]             = "Seeds changed — planning again",
            ["Planting site belongs to another shrine or is unavailable"]   = "That spot belongs to another shrine; finding another",
            ["Planting input is no longer in source"]                       = "The seeds are gone from the chest",
            ["Planting area is unavailable; stay near the shrine"]          = "Planting area still loading — stay near the shrine",
            ["Plant is reserved by another worker"]                         = "Another worker has this plant",
            ["Plant harvest roll outcome unresolved; journal retained"]     = Recovering,
            ["Plant definition unavailable; inputs retained"]               = "Can't plant this; items are kept",
            ["Plant creation needs its original area loaded"]               = "Still loading — stay nearby",
            ["Original source chest unavailable; cargo retained"]           = "Can't reach its chest; items are kept",
            ["Original source chest is outside its assigned area or access is denied"] = "Its chest is outside the area or behind a ward; items are kept",
            ["Nearby planting plans are synchronizing"]                     = Loading,
            ["Native harvest is still settling"]                            = "Finishing the harvest",
            ["Harvest target ownership is synchronizing"]                   = Loading,
            ["Harvest target is unavailable; captured items retained in journal"] = Gone,
            ["Free carried slots for planting inputs"]                      = "Free cargo space for seeds",
            ["Free carried slots for assigned supplies"]                    = "Free cargo space for seeds",
            ["Crop team inventories are synchronizing"]                     = Loading,
            ["Companion's supply transfer is settling"]                     = Sorting,
            ["Companion is transferring starter supplies"]                  = "The other worker is fetching seeds",
            ["Companion is settling its previous supply allocation"]        = Sorting,
            ["Collecting assigned planting batch"]                          = "Collecting seeds",
            ["Both crop workers and their inventories are synchronizing"]   = Loading,
            ["Assigned supplies are no longer available"]                   = "The seeds are gone — planning again",
            ["Assigned planting complete; waiting for ripe crops"]          = "Planting done; waiting for ripe crops",
            ["Assigned harvest complete; waiting for ripe crops"]           = "Harvest done; waiting for ripe crops",
            ["Assigned harvest complete; waiting for cargo space or ripe crops"] = "Harvest done; waiting for ripe crops or cargo space",
            ["Approaching the working position beside the tree base"]       = "Walking to the tree",
            ["Approaching starter for assigned supplies"]                   = "Going to the starter chest",
            ["Approaching source with planting reserves"]                   = "Taking spare seeds back to the chest",
            ["Approaching source chest"]                                    = "Going to the chest",
            ["Keeping next-cycle planting reserves; waiting for crops to mature"] = "Seeds kept for next time; waiting for crops to ripen",
            ["Starter chest full; make room for planting seeds and reserves"] = "Starter chest full — make room for seeds",
            ["Storage full; checking the next shared chest for planting reserves"] = "Chest full — trying the next one",
            ["Preparing the next planting batch"]                           = "Getting ready to plant",
            ["Waiting for ready plants or planting inputs"]                 = "Waiting for ripe plants or seeds",
            ["Waiting for five ready crops or a recovery harvest"]          = "Waiting for five ripe crops",
            ["Waiting for nearby planting records."]                        = Loading,
            ["No suitable tree ground; carrying seeds until space is available"] = "No room to plant tree seeds; carrying them for now",
            ["Native log geometry is unavailable; sections retained"]       = Stuck,
            ["Unsupported tree hierarchy; section retained"]                = "Can't cut this kind of tree; nothing is lost",
            ["Unfinished tree section ownership changed; resting pose retained"] = "Tree still loading — stay near it",
            ["Unfinished tree section must be loaded to release safely"]    = "Stay near the tree so the logs can be finished",
            ["Unfinished tree reservation changed; journal retained"]       = Recovering,
            ["Tree section unavailable or synchronizing"]                   = "Tree still loading — stay near it",
            ["Tree section spawn unresolved; saved journal retained"]       = Recovering,
            ["Tree roll outcome unresolved; saved journal retained"]        = Recovering,
            ["Tree removal needs a complete area view; journal retained"]   = "Stay near the tree so it can be finished",
            ["Retain captured tree cargo before releasing sections"]        = "Free cargo space to finish the tree",
            ["Native tree section prefab unavailable"]                      = "Can't cut this kind of tree; nothing is lost",
            ["Native log resting ground is unavailable; section retained"]  = "Logs still loading — stay near the tree",
            ["Clear space beside the stump to release unfinished logs safely"] = "Clear space beside the stump to finish the logs",
            ["Approaching upright tree section"]                            = "Walking to the tree",
            ["Tree belongs to another operation"]                           = "Another worker has this tree",
            ["Saved tree journal unavailable"]                              = Loading,
            ["Another worker is settling this chest — waiting in priority order"] = Turn,
            ["Another worker is settling this container; waiting"]          = Turn,
            ["Storage in use — close the chest"]                            = "Chest in use — close it to resume",
            ["Storage in use — close the chest; delivery keeps link order"] = "Chest in use — close it to resume",
            ["Priority storage unavailable — check it or unlink it; cargo retained"] = "Can't reach its first chest — check it or unlink it; items are kept",
            ["Unsupported animal loot — harvest disabled; see log"]         = "Can't harvest this animal's loot",
            ["Released item outcome unresolved — recovery data retained"]   = Recovering,
            ["Pending deposit needs its original chest — recovery data retained"] = "Waiting for the chest it was filling; items are kept",
            ["Neighboring worker targets synchronizing"]                    = Loading,
            ["Livestock synchronizing — stay near the farm"]                = "Animals still loading — stay near the farm",
            ["Eligible adults unavailable — stay near the farm"]            = "Animals still loading — stay near the farm",
            ["Cargo drop outcome unresolved — recovery record retained"]    = Recovering,
            ["Approaching animal to settle harvest"]                        = "Going to the animal",
            ["Animal identity unavailable — saved data retained"]           = "Animal still loading — stay nearby",
            ["Animal ownership changed during capture"]                     = "Animal still loading — stay nearby",
            ["Animal feeding pending - its player must use the same food to reconcile"] = "Waiting for a star food feeding to finish",
            ["Recovering cargo — waiting for item drops to settle"]         = "Picking up dropped items",
            ["Finishing harvest loot collection"]                           = "Collecting the loot",
            ["Container changed during preparation; transaction retained"]  = "Chest changed — trying again; items are kept",
            ["Container unavailable; transaction retained"]                 = "Chest still loading — stay nearby; items are kept",
            ["Transfer ownership changed; retrying"]                        = "Trying again",
            ["Work disabled - idle at shrine"]                              = WorkOff,
            ["Work OFF"]        = WorkOff,
            ["Work ON"]         = "Work is on",
            ["Work OFF - configure tasks"]                                  = "Work is off — set its stations' tasks, then switch it on",
            ["Finishing current job; Work OFF next"]  = Stopping,
            ["Finishing current action; Work OFF next"]                     = Stopping,
            ["Finishing current section; Work OFF next"]                    = Stopping,
            ["Waiting for chest turn"]                                      = Turn,
            ["Not assigned"]                                                = "No chest set",
            ["Outside connected hauling area"] = "Chest is outside the hauling area",
            ["Not loaded / missing"] = "Chest too far away to load — go near it",
            ["Access denied"]                                                = "No access to the chest — check wards",
            ["Chest in use"]                                                 = "Chest in use — close it to resume",
            ["Transfer pending"] = "Finishing a move",
            ["Outside connected hauling area - restore a relay"] = "Outside the hauling area — rebuild the relay",
            ["Flight path blocked — cargo retained"] = Blocked,
            ["Chest owner unavailable"]                                      = ChestLoading,
            ["Chest filter unavailable"]                                     = ChestLoading,
            ["No complete route - set each route's pick-up and drop-off"]   = "No complete route — set a pick-up and a drop-off",
            ["No complete route - set each route's pick-up and drop-off - open the Haulwright to take its cargo"] = "No complete route — set a pick-up and a drop-off, or take its cargo",
            ["No routes set - open the Haulwright to take its cargo"]        = "No routes set — open the Haulwright to take its cargo",
            ["Returning cargo - its route is gone"]                          = "Returning cargo — its route is gone",
            ["No accepting destination"]                                     = "No drop-off takes this cargo",
            ["Transfer pending — original chest unavailable"]                = "Finishing a move — come closer to the chest",
            ["Transfer cancelled before item changes"]                       = Cancelled,
            ["Applying updated settings"]         = Changes,
            ["Pick-up full or unavailable - return cargo retained"]          = "Can't return the cargo to its pick-up; items are kept",
            ["Returned undeliverable cargo"]                                 = "Returned cargo no drop-off would take",
            ["Returning undeliverable cargo"]                                = "Returning cargo no drop-off would take",
            ["Call expired - resuming"] = "Call ended — back to work",
            ["Relay disconnected - resuming"]                                = "Relay lost — back to work",
            ["Gathered at the relay for a minute - open it to assign chests"] = "At the relay for a minute — open a Haulwright to set its routes",
            ["Could not reach the relay - resuming"]                         = "Couldn't reach the relay — back to work",
            ["Vacant — offer to replace"] = Lost,
            ["Flying to the pick-up - setting up routes"]                    = "Flying to the pick-up to set up a route",
            ["Flying to the drop-off - setting up routes"]                   = "Flying to the drop-off to set up a route",
            ["Setting up routes - waiting at the pick-up (1 minute)"]        = "Waiting at the pick-up for a minute to set up a route",
            ["Setting up routes - waiting at the drop-off (1 minute)"]       = "Waiting at the drop-off for a minute to set up a route",
            ["Fuel station inaccessible"] = "No access to the fuel station — check wards",
            ["No accepting fuel input"]                                      = "No station here takes this fuel",
            ["Fuel station path blocked"]                                    = "The way to the fuel station is blocked",
            ["Fuel transfer pending - station unavailable"] = "Finishing a fuel delivery — come closer",
            ["Orebringer shrine inaccessible"] = "No access to the Orebringer shrine — check wards",
            ["Rune hand-over pending - Orebringer shrine unavailable"] = "Finishing a rune delivery — come closer to the shrine",
            ["Taking scrap iron — chest not loaded here; transfer retained"] = "Crypt chest still loading — stay nearby",
            ["Dungeon entrance not loaded"]                                  = "Crypt entrance still loading — stay nearby",
            ["No open way inside the dungeon"]                               = "No open way into the crypt",
            ["Ward blocks excavation here"] = "A ward stops digging here",
            ["Building beside the cut"] = "A building is in the way of digging",
            ["World database unavailable"] = Loading,
            ["Prefab table unavailable"] = Loading,
            ["Area too dense to scan"] = "Too much in range to search — make the radius smaller",
            ["Pickaxe owner unknown — refit the pickaxe"] = "Fit the pickaxe again",
            ["Deposit not loaded here — retrying"] = "Deposit still loading — stay nearby",
            ["Deposit layout unreadable — skipped"] = "Can't mine this deposit — skipped",
            ["Orebringer body not loaded here — section skipped"] = "Orebringer still loading — stay nearby",
            ["Deposit refused the strike — check the pickaxe tier"] = "The pickaxe is too weak for this deposit",
            ["Section extracted; no drops"] = "Nothing dropped from this part",
            ["No output chest linked — cargo retained"] = "Link an output chest — its cargo is kept",
            ["Operation interrupted — recovery evidence retained"] = Recovering,
            ["Clearing task after returning unused ingredients"] = "Putting back unused ingredients, then clearing the task",
            ["Applying task settings"]                = Changes,
            ["Settings pending"]           = Changes,
            ["Returning station supplies before removal"] = "Putting back supplies before the station is removed",
            ["Returning previous assignment cargo"] = "Putting back items from the old task",
            ["Companion finishing this assignment"] = "The other Runekeeper is finishing this job",
            ["Station unavailable or busy; settings pending"]                = "Station busy — your changes apply when it's free",
            ["Return or retrieve remaining cargo before changing station"]   = "Take out its cargo (or let it put it back) before changing the station",
            ["Waiting for station output before unassignment"]               = "Waiting for the station to finish before removing it",
            ["Selected recipe is no longer available"]                       = "That recipe isn't available any more — choose another",
            ["Retrieve incompatible tray items before changing task"]        = "Take the old ingredients out of the tray first",
            ["Player transfer pending"] = "Finishing a move",
            ["Station destroyed - retrieve remaining cargo"] = "Station destroyed — take its cargo",
            ["Destroyed structure links updated"]                            = "A linked station or chest was destroyed",
            ["Companion retired"]          = "The other Runekeeper is gone",
            ["Waiting for companion cargo recovery"] = "Waiting for the other Runekeeper's items to be recovered",
            ["Waiting for unloaded station recovery"] = "Station still loading — stay nearby",
            ["Home destroyed - recovery complete"]                           = "Home station destroyed; items recovered",
            ["Vacant - offer at home to replace"] = "Lost — use a summoning stone on its home station to replace it",
            ["Station unavailable"] = "Station not found — come closer",
            ["Station transaction pending"] = "Finishing a move at the station",
            ["Recipe unavailable"]                                           = "That recipe isn't available",
            ["Station level too low"]             = "The station needs an upgrade",
            ["Station in use"] = "Station in use — close it to resume",
            ["Shelter check unavailable"] = "Still loading — stay nearby",
            ["Too exposed"]                   = "Needs more shelter",
            ["Destination rejects"] = "The destination won't take this",
            ["Destination transaction pending"]                              = "Finishing a delivery",
            ["Destination needs an assigned crafting task"] = "The destination station needs a task",
            ["Destination needs a configured crafting task"] = "The destination station needs a task",
            ["Structure busy"] = "Station or chest busy",
            ["Transfer pending - original structure unavailable"]            = "Finishing a move — come closer",
            ["Station inventory unavailable; transaction retained"]                = "Station still loading — stay nearby; items are kept",
            ["Station outcome unresolved - recovery evidence retained"]            = Recovering,
            ["Operation cancelled before changing items"]                    = Cancelled,
            ["Task target changed; replanning"]   = "Task changed — planning again",
            ["Structure inaccessible or outside home area"]                  = "Station or chest is outside the area or behind a ward",
            ["Structure unavailable"] = "Station or chest not found — come closer",
            ["Cannot reach structure"] = "Can't reach the station or chest",
            ["Releasing station"] = "Finishing at the station",
            ["Work cargo full"] = "Cargo full",
            ["No items fit in work cargo"] = "Cargo full",
            ["Collecting station output"]         = Made,
            ["Collecting completed output"] = Made,
            ["Collecting emitted output"] = Made,
            ["Delivering output"] = "Delivering what's made",
            ["Return or retrieve unused ingredients"] = "Take out the unused ingredients (or let it put them back)",
            ["Station inaccessible"] = "No access to the station — check wards",
            ["Waiting for output"] = "Waiting for the station to finish",
            ["Obliteration blocked by unrelated contents"] = "The obliterator has other items in it — empty it",
            ["Source unavailable or in use"] = "Source chest busy or not found",
            ["Collecting required ingredients"] = "Collecting ingredients",
            ["Choose an ingredient alternative"]                             = "Choose which ingredient to use",
            ["Source unavailable"] = "Source chest not found — come closer",
            ["Source inaccessible"] = "No access to the source chest — check wards",
            ["Source in use"] = "Source chest in use — close it to resume",
            ["Source busy"] = "Source chest busy",
            ["Carrying required ingredients"] = "Carrying ingredients",
            ["Station assignment changed"] = "Station changed — planning again",
            ["Retrieve incompatible carried ingredients"]                    = "Take out the ingredients it carries for the old task",
            ["Machine processing"] = "The station is working",
            ["Destination inaccessible or outside home area"]                = "The destination is outside the area or behind a ward",
            ["Destination unavailable"]         = "Destination not found — come closer",
            ["Destination in use or unavailable"] = "Destination in use or not found",
            ["Destination filter unavailable"] = "Destination still loading — stay nearby",
            ["Destination filtered"]      = "The destination's filter won't take this",
            ["Delivery target changed; cargo retained"] = "Destination changed; items are kept",
            ["Station inventory unavailable; cargo retained"] = StationLoading,
            ["Output no longer available"] = "What was made was taken",
            ["No completed output"]           = "Nothing made yet",
            ["Obliterating selected input"] = "Destroying the chosen items",
            ["Obliterator output capacity exceeded"]                         = "The obliterator's output is full — empty it",
            ["Waiting for chest owner"]           = ChestLoading,
            ["Chest missing or not active; cargo retained"] = "Chest too far away to load — go near it; items are kept",
            ["Chest access denied; cargo retained"] = "No access to the chest — check wards; items are kept",
            ["Chest is outside its depot area"] = "The chest is more than 30 m from the depot",
            ["Waiting for qualifying freight"] = "Waiting for items to carry",
            ["Transfer pending; original chest unavailable"]                 = "Finishing a move — come closer to the chest",
            ["Chest changed; retrying safely"]                               = "Chest changed — trying again",
            ["Finishing cargo access"] = "Finishing a move",
            ["Assigned depot is missing; cargo retained"]                    = "Its depot is gone; the cargo is kept",
            ["Return to the assigned depot to resume freight"] = "Bring it back to its depot to carry cargo again",
            ["Both assigned water depots must exist before freight starts."] = "Both depots must still stand before it can carry cargo.",
            ["Recording paused — the route editor must drive."] = "Recording paused — the player recording must drive.",
            ["Recording journey"] = "Recording the route",
            ["Waiting for freight"]              = "Waiting for cargo",
            ["Collecting freight"]                = "Loading cargo",
            ["Unloading freight"]                                 = "Unloading cargo",
        };

    /// <summary>Reason prefixes that are a HEAD — the reason's own formatted text, or a name, follows it.</summary>
    private static readonly (string From, string To)[] Starts =
    {
        ("Dungeon not open: ", "Crypt not open: "),
        ("Dungeon not cleared: ", "Crypt not cleared: "),
        ("Dungeon no longer open (", "Crypt no longer open ("),
        ("Terrain around ", "Ground around "),
        ("Destination rejects ", "The destination won't take "),
        ("Waiting for freight at ", "Waiting for cargo at "),
    };

    /// <summary>Reason suffixes that are a TAIL — a name went in front of it.</summary>
    private static readonly (string From, string To)[] Ends =
    {
        (" not loaded — retrying", " still loading — stay nearby"),
    };


    /// <summary>
    /// Say an internal farming reason in plain words. A reason it does not know and that fits no
    /// family is LEFT ALONE — it passes through exactly as it was given.
    /// </summary>
    internal static string Say(string reason)
    {
        // A null or empty reason is returned as it is, which avoids the lookup and string calls
        // below. This is also where the Companion recursion stops when nothing follows the prefix.
        if (string.IsNullOrEmpty(reason)) return reason;
        // The lookup is ordinal, so case, spacing and the exact dash must all match. Keys use both
        // em dashes and plain hyphens, so "Work OFF — configure tasks" with an em dash misses the
        // entry written with a hyphen and moves on to the later rules.
        if (Words.TryGetValue(reason, out var known)) return known;

        // One worker waiting on the other: the inner reason still goes through the same mapping, so
        // anything it knows stays plain, and anything it doesn't passes through untouched.
        if (reason.StartsWith(Companion, System.StringComparison.Ordinal))
            return "Waiting for the other worker: " + Lower(Say(reason.Substring(Companion.Length)));

        // A HEAD or TAIL phrase is swapped for its plain form; the rest of the reason is kept.
        foreach (var (from, to) in Starts) if (reason.StartsWith(from, System.StringComparison.Ordinal))
        { reason = to + reason.Substring(from.Length); break; }
        // Ends is applied after Starts, so one reason can get both a head swap and a tail swap,
        // though at most one of each. For example, "Gate not loaded — retrying" becomes "Gate
        // still loading — stay nearby". The rewritten text then goes on to the family checks,
        // where a keyword can still replace it completely.
        foreach (var (from, to) in Ends) if (reason.EndsWith(from, System.StringComparison.Ordinal))
        { reason = reason.Substring(0, reason.Length - from.Length) + to; break; }

        // Families. The fixer's vocabulary — journal, ownership, transaction — gets the closest plain
        // family instead, so an unmapped fact is still readable.
        if (Has(reason, "synchroniz") || Has(reason, "ownership")) return Loading;
        // This check runs after the Loading family and before the Stuck one. A reason that carries
        // both a Recovering word and a Stuck word, such as "Item definition unavailable; cargo
        // retained", gets Recovering. Has ignores case and matches inside longer words, so
        // "Recovery" and "unretained" both count.
        if (Has(reason, "unresolved") || Has(reason, "journal") || Has(reason, "retained")
            || Has(reason, "recovery") || Has(reason, "transaction") || Has(reason, "outcome")
            || Has(reason, "evidence")) return Recovering;

        // The three prefix tests are ordinal and case-sensitive, so a reason starting with
        // "unsupported" in lowercase is not caught by them. The " native " test ignores case but
        // needs a space on each side, and "Native" at the very start is caught only by the "Native
        // " prefix.
        if (reason.StartsWith("Unsupported", System.StringComparison.Ordinal)
            || reason.StartsWith("Invalid", System.StringComparison.Ordinal)
            || reason.StartsWith("Native ", System.StringComparison.Ordinal)
            || Has(reason, " native ") || Has(reason, "definition") || Has(reason, "prefab")
            || Has(reason, "hierarchy")) return Stuck;

        // "reserves" does not match "reserved", so a reason like "Dock is reserved by a boat"
        // skips this family. Unless it mentions "operation", it falls through unchanged.
        if (Has(reason, "allocation") || Has(reason, "reconcile") || Has(reason, "reserves")) return Sorting;

        // This is the last family. Because Has matches inside longer words, "cooperation" also
        // triggers it, while a reason that also says "transaction" has already gone to Recovering.
        if (Has(reason, "operation")) return "Waiting for another worker";

        // What comes back is the reason after any head or tail swap, not necessarily the exact
        // input. "Dungeon not open: level 3" returns "Crypt not open: level 3". Only a reason that
        // matched no table, prefix or family comes back identical to what was passed in.
        return reason;
    }

    /// <summary>
    /// This is a case-insensitive ordinal substring test. Every family check above depends on it,
    /// so a keyword found anywhere in the reason counts, even in the middle of a name.
    /// </summary>
    private static bool Has(string text, string word) =>
        text.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// This lowercases only the first character, using invariant culture, so the inner text reads
    /// on after the colon. For example, "Chest in use — close it to resume" becomes "chest in use —
    /// close it to resume". The empty check keeps text[0] from throwing. A name at the start of an
    /// unmapped inner reason is lowercased too.
    /// </summary>
    private static string Lower(string text) =>
        text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);
}
