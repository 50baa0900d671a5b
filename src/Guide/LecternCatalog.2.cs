using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Progression;

namespace Fenvelor.Guide;

/// <summary>
/// The Skald's lectern's pages, as plain values: what each thing is for, in the order a new player needs it.
/// </summary>
internal static class LecternCatalog
{
    /// <summary>The lectern itself, counted alongside the buildings.</summary>
    internal const string Prefab = "Fenvelor_SkaldLectern";
    internal const string Name = "Skald's lectern";

    /// <summary>How many kinds of worker there are.</summary>
    internal const int Kinds = 7;

    /// <summary>
    /// One row of the catalogue: the piece's prefab name and the sentence shown for it.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly string Prefab;
        internal readonly string Does;

        internal Entry(string prefab, string does) { Prefab = prefab; Does = does; }
    }

    internal sealed class Group
    {
        internal readonly string Name;
        internal readonly bool Worker;
        internal readonly Entry[] Entries;

        /// <summary>
        /// Worker marks the families that are worker kinds; Basics, Serpents &amp; storage and
        /// Worker status are not.
        /// </summary>
        internal Group(string name, bool worker, params Entry[] entries) { Name = name; Worker = worker; Entries = entries; }
    }

    /// <summary>Each family of things, with what each one does, in the catalogue's order.</summary>
    internal static readonly Group[] Groups =
    {
        new Group("Basics", false,
            new Entry(Prefab, "Shows what each biome opens and a checklist of what to do."),
            new Entry("Fenvelor_CommandWand", "Right-click to build Fenvelor buildings. Left-click to give orders.")),
        new Group("Herdwarden", true,
            new Entry("Fenvelor_FarmPost", "Home for a Herdwarden, which harvests your spare animals."),
            new Entry("Fenvelor_SpiritOffering", "Use it on a Herdwarden shrine to summon a Herdwarden."),
            new Entry("Fenvelor_FeedingTrough", "Holds animal food. Animals within 20 m eat from it."),
            new Entry("Fenvelor_HarvestRune", "Taming is 3x faster."),
            new Entry("Fenvelor_WindChime", "Breeding, pregnancy and growth are 3x faster."),
            new Entry("Fenvelor_CompanionRune", "A second Herdwarden joins on its own.")),
        new Group("Seedsower", true,
            new Entry("Fenvelor_PlantingPost", "Home for two Seedsowers, which plant and harvest crops and berries."),
            new Entry("Fenvelor_PlantOffering", "Use it on a Seedsower shrine to summon two Seedsowers."),
            new Entry("Fenvelor_CropActionRune", "Crops grow 8x faster while a Seedsower works there."),
            new Entry("Fenvelor_CropCompanionUpgrade", "Two more Seedsowers join, for four per shrine."),
            new Entry("Fenvelor_FieldRune", "Clears, levels and tills the ground within 60 m of you."),
            new Entry("Fenvelor_RaspberrySeedling", "Grows into a raspberry bush on tilled ground."),
            new Entry("Fenvelor_BlueberrySeedling", "Grows into a blueberry bush on tilled ground."),
            new Entry("Fenvelor_CloudberrySeedling", "Grows into a cloudberry bush on tilled ground.")),
        new Group("Grovetender", true,
            new Entry("Fenvelor_TreePost", "Home for two Grovetenders, which plant and fell trees."),
            new Entry("Fenvelor_TreeOffering", "Use it on a Grovetender shrine to summon two Grovetenders."),
            new Entry("Fenvelor_TreeActionRune", "Trees grow 4x faster while a Grovetender works there."),
            new Entry("Fenvelor_TreeHarvestRune", "Grovetenders fell trees 2x faster."),
            new Entry("Fenvelor_TreeCompanionUpgrade", "Two more Grovetenders join, for four per shrine.")),
        new Group("Orebringer", true,
            new Entry("Fenvelor_MiningPost", "Home for up to 8 Orebringers, which dig ore into your chests."),
            new Entry("Fenvelor_MiningOffering", "Use it on an Orebringer shrine to summon one Orebringer."),
            new Entry("Fenvelor_MiningLodge", "Room for 20 Orebringers instead of 8."),
            new Entry("Fenvelor_MiningBeacon", "Orebringers can dig up to 1000 m away instead of 250 m."),
            new Entry("Fenvelor_MiningWard", "Monsters ignore the Orebringers and can't hurt them."),
            new Entry("Fenvelor_RenewalRune", "Refills a mined-out sunken crypt near an Orebringer shrine.")),
        new Group("Haulwright", true,
            new Entry("Fenvelor_HaulerPost", "Home for up to 3 Haulwrights, which carry items between chests."),
            new Entry("Fenvelor_HaulerOffering", "Use it on a Haulwright shrine to summon one Haulwright."),
            new Entry("Fenvelor_HaulerRelay", "Adds a 200 m hauling area. Use it to call the Haulwrights."),
            new Entry("Fenvelor_HaulerCargoRune", "Haulwrights carry 10 stacks instead of 5."),
            new Entry("Fenvelor_HaulerWindChime", "Haulwrights travel 25% faster."),
            new Entry("Fenvelor_HaulerCompanionRune", "Room for six Haulwrights instead of three.")),
        new Group("Runekeeper", true,
            new Entry("Fenvelor_GeneralOffering", "Use it on a crafting station to summon a Runekeeper there."),
            new Entry("Fenvelor_GeneralActionRune", "Runekeepers craft two batches at once, and their smelters run 2x faster."),
            new Entry("Fenvelor_GeneralTravelChime", "Each Runekeeper can work up to 6 stations instead of 3."),
            new Entry("Fenvelor_GeneralCompanionUpgrade", "Each Runekeeper gets a companion that shares its stations.")),
        new Group("Serpents & storage", false,
            new Entry("FenvelorLightningRune", "Tames a weakened sea serpent (half the tries work)."),
            new Entry("Fenvelor_SerpentDepot", "A stop on a tamed serpent's route. Links chests within 30 m."),
            new Entry("Fenvelor_Vault", "Deephold: stores one kind of item, 75 stacks."),
            new Entry("Fenvelor_VaultUpgrade1", "A Deephold within 5 m holds 200 stacks."),
            new Entry("Fenvelor_VaultUpgrade2", "A Deephold within 5 m holds 500 stacks."),
            new Entry("Fenvelor_VaultUpgrade3", "A Deephold within 5 m holds as much as you like.")),
        new Group("Worker status", false,
            new Entry("Fenvelor_ReevesBoard", "Shows which workers need you and where they are.")),
    };

    /// <summary>Each kind of worker, in the catalog's order. Every count below keeps this order.</summary>
    internal enum Kind { Herdwarden, Seedsower, Grovetender, Orebringer, Haulwright, Runekeeper, Serpent }

    /// <summary>
    /// Every row of every family, flattened in the catalogue's order.
    /// </summary>
    internal static IEnumerable<Entry> Entries => Groups.SelectMany(g => g.Entries);

    /// <summary>How long one line of text gets.</summary>
    internal const int MaxLine = 72;

    /// <summary>Each piece's own tier; a piece with none counts as Meadows.</summary>
    internal static Tier TierOf(string prefab) => WorkGates.ContentTier(prefab) ?? Tier.Meadows;

    /// <summary>The first tier not yet open. Null once every tier is open.</summary>
    internal static Tier? NextTier(Func<Tier, bool> open) => ProgressionTiers.All.Cast<Tier?>().FirstOrDefault(t => !open(t.Value));

    /// <summary>The state word for one tier, for the heading of a biome's page. The steps under it say why in full.</summary>
    internal static string TierWord(bool ready, bool open, bool next) => open ? "Unlocked" : !ready ? "Checking…" : next ? "Next biome" : "Locked";

    /// <summary>The same answer in a sentence, for the LiveStatus line, which says why rather than just which.</summary>
    internal static string TierState(bool ready, bool open, bool firstLocked, string needs) => open ? "Unlocked: you can make all of this now."
        : !ready ? "Checking…" : (firstLocked ? "Next biome: " : "Locked: ") + needs;

    /// <summary>Each family's rows at one tier, in the catalogue's order, families with none dropped.</summary>
    internal static List<Group> FamiliesAt(Tier tier) => Groups.Select(g => new Group(g.Name, g.Worker, g.Entries.Where(e => TierOf(e.Prefab) == tier).ToArray())).Where(g => g.Entries.Length > 0).ToList();

    /// <summary>
    /// Where to cut a run of items into two columns so the taller column is as short as possible. The walk starts from the last cut and keeps the first best it finds.
    /// </summary>
    internal static int Split(IList<float> heights, float gap)
    {
        // Starting at the full count means a single column wins ties, and an empty list returns 0.
        int half = heights.Count;
        float best = float.MaxValue;
        for (int cut = heights.Count; cut >= 0; cut--)
        {
            float tallest = Math.Max(Column(heights, 0, cut, gap), Column(heights, cut, heights.Count, gap));
            // The 0.01 margin ignores float noise, so a later cut must be clearly shorter to
            // replace one found earlier; walking down from the end, ties keep the larger first
            // column.
            if (tallest < best - 0.01f) { best = tallest; half = cut; }
        }
        return half;
    }

    /// <summary>What a run stacks to: its own height plus a gap between consecutive items.</summary>
    internal static float Column(IList<float> heights, int from, int to, float gap)
    {
        float bottom = 0;
        // The gap goes only between items, so a run of one item is just its height and an empty
        // run is 0.
        for (int i = from; i < to; i++) bottom += heights[i] + (i > from ? gap : 0);
        return bottom;
    }

    internal static string TargetLabel(WorkGates.TargetKind kind) => kind switch
    {
        WorkGates.TargetKind.Plant => "Plants",
        WorkGates.TargetKind.Tree => "Trees",
        WorkGates.TargetKind.Animal => "Animals",
        _ => "Ores",
    };

    /// <summary>
    /// Serpents have no shrine and Runekeepers live at crafting stations, so only the other kinds
    /// take the word shrine.
    /// </summary>
    internal static string KindName(Kind kind) => kind == Kind.Serpent ? "Sea serpent" : kind == Kind.Runekeeper ? "Runekeeper home" : kind + " shrine";

    /// <summary>
    /// Where a marker sits, from where you stand: the biome it is in, how far and which way.
    /// </summary>
    internal static string Where(string biome, UnityEngine.Vector3 viewer, UnityEngine.Vector3 at)
    {
        float dx = at.x - viewer.x, dz = at.z - viewer.z;
        float d = (float)Math.Sqrt(dx * dx + dz * dz);
        // Within 30 m the marker reads as here, so no distance or direction is given for it.
        string place = d < 30 ? "here" : Distance(d) + " " + Compass(dx, dz);
        return string.IsNullOrEmpty(biome) ? place : biome + ", " + place;
    }

    /// <summary>
    /// From 999.5 m upward it switches to kilometres, because the metre format would round that up
    /// to 1000 m; 1234 m reads 1.2 km.
    /// </summary>
    internal static string Distance(float meters) => meters >= 999.5f ? (meters / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km" : meters.ToString("0", CultureInfo.InvariantCulture) + " m";

    private static readonly string[] Directions = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

    /// <summary>One of eight directions, clockwise from north.</summary>
    internal static string Compass(float dx, float dz)
    {
        // Atan2(dx, dz) measures from +z, so north is 0 and east is 90, turning clockwise.
        float degrees = UnityEngine.Mathf.Atan2(dx, dz) * (180f / UnityEngine.Mathf.PI);
        if (degrees < 0) degrees += 360;
        // The remainder folds 360 back to north; 350 degrees rounds to sector 8, which becomes 0.
        return Directions[(int)Math.Round(degrees / 45) % 8];
    }

    /// <summary>
    /// A biome's name from its number. The ocean has no tier and is named on its own; any other biome without a tier reads as empty.
    /// </summary>
    internal static string BiomeName(int biome) => !ProgressionTiers.TryTier((Heightmap.Biome)biome, out Tier t) ? biome == 256 ? "Ocean" : "" : ProgressionTiers.Name(t);

    internal sealed class Step
    {
        internal readonly string Text, Icon;
        internal readonly Tier Biome;
        internal readonly bool Workers, Progress;
        internal readonly Func<Facts, bool> Done;

        internal Step(string text, string icon, Tier biome, bool workers, bool progress, Func<Facts, bool> done)
        { Text = text; Icon = icon; Biome = biome; Workers = workers; Progress = progress; Done = done; }
    }

    /// <summary>What the checklist's predicates can see. Progress and workers are each flagged as known or not, separately from the counts they fill in.</summary>
    internal sealed class Facts
    {
        /// <summary>
        /// Until they are filled in, every predicate answers no and every count is zero; the Known
        /// flags keep those defaults from reading as fact.
        /// </summary>
        internal Func<Tier, bool> TierOpen = _ => false;
        internal Func<string, bool> Obtained = _ => false;
        internal bool ProgressKnown;
        internal bool WorkersKnown;
        /// <summary>
        /// Both arrays are indexed by Kind, so their length must match the seven kinds.
        /// </summary>
        internal readonly int[] Places = new int[7];
        internal readonly int[] Living = new int[7];
    }

    /// <summary>Where one step stands in the page's list order. The only runnable step is the Next; a step waiting for an unread count is Checking, not done, since a page that believed the zeroes would punch through every procurement step the moment the answer arrived.</summary>
    internal enum StepState { Done, Next, Later, Checking }

    /// <summary>What to do, in the order a new player meets the things: enough to get a worker, then how to grow each tier.</summary>
    internal static readonly Step[] Steps =
    {
        new Step("Build a Skald's lectern", Prefab, Tier.Meadows, false, false, _ => true),
        new Step("Craft a command wand at a workbench", "Fenvelor_CommandWand", Tier.Meadows, false, true, f => f.Obtained("Fenvelor_CommandWand")),
        new Step("Build a Herdwarden shrine (right-click with the wand)", "Fenvelor_FarmPost", Tier.Meadows, true, false, f => f.Places[0] > 0),
        new Step("Craft a Herdwarden summoning stone", "Fenvelor_SpiritOffering", Tier.Meadows, false, true, f => f.Obtained("Fenvelor_SpiritOffering")),
        Summon("Summon a Herdwarden at its shrine", "Fenvelor_SpiritOffering", Kind.Herdwarden, Tier.Meadows),
        Summon("Build a Grovetender shrine and summon Grovetenders", "Fenvelor_TreePost", Kind.Grovetender, Tier.Meadows),
        Open("Defeat Eikthyr, then explore the Black Forest", "TrophyEikthyr", Tier.BlackForest),
        Summon("Summon Seedsowers at a Seedsower shrine", "Fenvelor_PlantingPost", Kind.Seedsower, Tier.BlackForest),
        Summon("Summon Orebringers at an Orebringer shrine", "Fenvelor_MiningPost", Kind.Orebringer, Tier.BlackForest),
        Summon("Summon Haulwrights at a Haulwright shrine", "Fenvelor_HaulerPost", Kind.Haulwright, Tier.BlackForest),
        Summon("Summon a Runekeeper at a workbench or forge", "Fenvelor_GeneralOffering", Kind.Runekeeper, Tier.BlackForest),
        Open("Defeat The Elder, then explore the Swamp", "TrophyTheElder", Tier.Swamp),
        new Step("Tame a sea serpent with a Lightning rune", "FenvelorLightningRune", Tier.Swamp, true, false, f => f.Places[(int)Kind.Serpent] > 0),
        Open("Defeat Bonemass, then explore the Mountains", "TrophyBonemass", Tier.Mountains),
    };

    /// <summary>Each step's state, in list order: the first step not done is Next, the ones after it Later, and a step whose facts are not known yet is Checking.</summary>
    internal static StepState[] Checklist(Facts facts)
    {
        var states = new StepState[Steps.Length];
        bool pending = false;
        for (int i = 0; i < Steps.Length; i++)
        {
            Step step = Steps[i];
            // A step is only judged once every source it reads has answered; the first step reads
            // neither, so it is always known.
            bool known = (!step.Workers || facts.WorkersKnown) && (!step.Progress || facts.ProgressKnown);
            if (known && step.Done(facts)) states[i] = StepState.Done;
            else
            {
                // Checking steps also set pending, so nothing after an unread step can become Next
                // before that step is known.
                states[i] = !known ? StepState.Checking : pending ? StepState.Later : StepState.Next;
                pending = true;
            }
        }
        return states;
    }

    /// <summary>The steps' tiers in the order the page's biome buttons run, each once. It comes from the steps rather than the enum so the buttons cannot disagree with the checklist under them about which biome a step is in.</summary>
    internal static List<Tier> StepBiomes => Steps.Select(s => s.Biome).Distinct().ToList();

    /// <summary>The group a page should open on: the one with work left to do. -1 once every step is done.</summary>
    internal static int OpenGroup(StepState[] states)
    {
        var biomes = StepBiomes;
        // Next wins, but if only Checking steps are left the page opens on the first of those
        // instead.
        int next = Array.IndexOf(states, StepState.Next);
        if (next >= 0) return biomes.IndexOf(Steps[next].Biome);
        for (int i = 0; i < states.Length; i++) if (states[i] != StepState.Done) return biomes.IndexOf(Steps[i].Biome);
        return -1;
    }

    /// <summary>A group's own tally, or the one word its completion is.</summary>
    internal static string GroupProgress(int done, int total) => done < total ? done + " of " + total + " done" : "All done";

    /// <summary>
    /// Summon steps need the worker count to be known and pass once at least one worker of that
    /// kind is alive.
    /// </summary>
    private static Step Summon(string text, string icon, Kind kind, Tier biome) => new(text, icon, biome, true, false, f => f.Living[(int)kind] > 0);

    /// <summary>
    /// The step sits under the tier before the one it opens: defeating Eikthyr is listed in Meadows
    /// and passes once the Black Forest is open.
    /// </summary>
    private static Step Open(string text, string trophy, Tier tier) => new(text, trophy, tier - 1, false, true, f => f.TierOpen(tier));
}
