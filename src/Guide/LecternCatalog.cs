/*
 * Holds the lectern's fixed guide data and the helpers that turn it into what the lectern shows. A
 * caller fills a Facts object, and Checklist runs each Step's Done test against it to get one
 * StepState per step. StepBiomes and OpenGroup then map those states onto biome groups. Groups
 * lists every item entry by family, FamiliesAt filters the entries to one biome through WorkGates,
 * and Split and Pages lay measured card heights out into book columns. The remaining helpers
 * format progress, tier, distance, direction and biome text, and none of them keeps state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Fenvelor.Progression;
using WorkGates = global::Fenvelor.Progression.WorkGates;

namespace Fenvelor.Guide
{
    // The lectern's own short lines, its checklist and its page layout.
    internal static class LecternCatalog
    {
        internal const string Prefab = "Fenvelor_SkaldLectern", Name = "Skald's lectern";
        /// <summary>
        /// Kinds sizes the Places and Living arrays in Facts. Those arrays are indexed by casting a
        /// Kind to int, so every Kind value must stay below Kinds or the index throws.
        /// </summary>
        internal const int MaxLine = 72, Kinds = 12;   // bump deliberately when a kind is added

        // The worker kinds, in the order the per kind arrays of Facts use.
        internal enum Kind
        {
            /// <summary>
            /// The values start at 0 with Herdwarden and rise by one in the order written, so
            /// reordering or inserting a member shifts every index into Places and Living.
            /// </summary>
            Herdwarden,
            Seedsower,
            Grovetender,
            Orebringer,
            Haulwright,
            Runekeeper,
            Serpent,
            Netcaster,
            Hallmender,
            Stonelayer,
            Wildbringer,
            Hearthguard,
        }

        // What the checklist reads. The per kind arrays are indexed by Kind.
        internal sealed class Facts
        {
            /// <summary>
            /// Both flags start false. Checklist shows any step that depends on a fact not yet
            /// known as Checking instead of testing it.
            /// </summary>
            internal bool ProgressKnown, WorkersKnown;
            /// <summary>
            /// The defaults answer false, so an unfilled Facts reports no biome open and no item
            /// obtained rather than failing on a null delegate.
            /// </summary>
            internal Func<Tier, bool> TierOpen = _ => false;
            internal Func<string, bool> Obtained = _ => false;
            /// <summary>
            /// Both arrays start at zero for each kind. Places is read as a count of built shrines
            /// or tamed serpents, and Living as a count of summoned workers. Each count only
            /// matters as being above zero.
            /// </summary>
            internal readonly int[] Places = new int[Kinds], Living = new int[Kinds];
        }

        // One step of the journey, in order. `Done` only reads the prepared facts.
        internal sealed class Step
        {
            internal readonly string Text, Icon;
            internal readonly Tier Biome;
            /// <summary>
            /// These flags say which group of facts Done reads. Checklist skips Done and reports
            /// Checking until WorkersKnown or ProgressKnown is set for a step that needs it.
            /// </summary>
            internal readonly bool Workers, Progress;
            internal readonly Func<Facts, bool> Done;

            internal Step(string text, string icon, Tier biome, bool workers, bool progress, Func<Facts, bool> done)
            {
                Text = text; Icon = icon; Biome = biome;
                Workers = workers; Progress = progress; Done = done;
            }
        }

        internal enum StepState { Done, Next, Later, Checking }

        /// <summary>
        /// Builds a worker step that counts as done once at least one worker of the given kind is
        /// alive.
        /// </summary>
        private static Step Summon(string text, string icon, Kind kind, Tier biome)
        {
            return new Step(text, icon, biome, true, false, f => f.Living[(int)kind] > 0);
        }

        /// <summary>
        /// The step is filed under the enum value one below the biome it opens. This places each
        /// boss step in the group of steps that come before that biome, as the Steps list shows
        /// with Eikthyr among the Meadows steps.
        /// </summary>
        private static Step Open(string text, string trophy, Tier tier)
        {
            return new Step(text, trophy, tier - 1, false, true, f => f.TierOpen(tier));
        }

        // The journey, biome by biome: the shrines and work there, then the boss that opens
        // the next biome.
        internal static readonly Step[] Steps =
        {
            new Step("Build a Skald's lectern", Prefab, Tier.Meadows, false, false, f => true),
            new Step("Craft a command wand at a workbench", "Fenvelor_CommandWand", Tier.Meadows, false, true, f => f.Obtained("Fenvelor_CommandWand")),
            new Step("Build a Herdwarden shrine (right-click with the wand)", "Fenvelor_FarmPost", Tier.Meadows, true, false, f => f.Places[(int)Kind.Herdwarden] > 0),
            new Step("Craft a Herdwarden summoning stone", "Fenvelor_SpiritOffering", Tier.Meadows, false, true, f => f.Obtained("Fenvelor_SpiritOffering")),
            Summon("Summon a Herdwarden at its shrine", "Fenvelor_SpiritOffering", Kind.Herdwarden, Tier.Meadows),
            Summon("Build a Grovetender shrine and summon Grovetenders", "Fenvelor_TreePost", Kind.Grovetender, Tier.Meadows),
            Summon("Summon Wildbringers at a Wildbringer shrine", "Fenvelor_ForagePost", Kind.Wildbringer, Tier.Meadows),
            Open("Defeat Eikthyr, then explore the Black Forest", "TrophyEikthyr", Tier.BlackForest),
            Summon("Summon Seedsowers at a Seedsower shrine", "Fenvelor_PlantingPost", Kind.Seedsower, Tier.BlackForest),
            Summon("Summon Orebringers at an Orebringer shrine", "Fenvelor_MiningPost", Kind.Orebringer, Tier.BlackForest),
            Summon("Summon Haulwrights at a Haulwright shrine", "Fenvelor_HaulerPost", Kind.Haulwright, Tier.BlackForest),
            Summon("Summon Netcasters at a Netcaster shrine by the water", "Fenvelor_FishingPost", Kind.Netcaster, Tier.BlackForest),
            Summon("Summon Hearthguards at a Hearthguard shrine and fit a weapon", "Fenvelor_GuardPost", Kind.Hearthguard, Tier.BlackForest),
            Summon("Summon a Runekeeper at a workbench or forge", "Fenvelor_GeneralOffering", Kind.Runekeeper, Tier.BlackForest),
            Open("Defeat The Elder, then explore the Swamp", "TrophyTheElder", Tier.Swamp),
            Summon("Summon Hallmenders at a Hallmender shrine in your base", "Fenvelor_UpkeepPost", Kind.Hallmender, Tier.Swamp),
            new Step("Tame a sea serpent with a Lightning rune", "FenvelorLightningRune", Tier.Swamp, true, false, f => f.Places[(int)Kind.Serpent] > 0),
            Summon("Summon Stonelayers, then plan buildings with a measuring rod", "Fenvelor_BuilderPost", Kind.Stonelayer, Tier.Swamp),
            Open("Defeat Bonemass, then explore the Mountains", "TrophyBonemass", Tier.Mountains),
        };

        /// <summary>
        /// Walks the steps in order and gives each one state. A step whose facts are known and
        /// whose test passes is Done. The first not-done step is Next if its facts are known, and
        /// every later not-done step is Later. A step whose facts are unknown is Checking wherever
        /// it falls. Example: Done, Checking, then a ready unfinished step gives Done, Checking,
        /// Later, with no Next at all, because the Checking step already set the flag.
        /// </summary>
        internal static StepState[] Checklist(Facts facts)
        {
            var states = new StepState[Steps.Length];
            bool next = false;
            for (int i = 0; i < Steps.Length; i++)
            {
                var step = Steps[i];
                bool ready = (!step.Workers || facts.WorkersKnown) && (!step.Progress || facts.ProgressKnown);
                // The && stops Done from being called on a step that is not ready, so no test ever
                // reads facts that are still at their defaults.
                if (ready && step.Done(facts)) states[i] = StepState.Done;
                else
                {
                    states[i] = ready ? (next ? StepState.Later : StepState.Next) : StepState.Checking;
                    // This flag is set by Checking steps as well as Next and Later ones. As a
                    // result, at most one Next appears, and only when the first unfinished step is
                    // ready.
                    next = true;
                }
            }
            return states;
        }

        // The biomes the steps fall into, in step order, each once.
        internal static List<Tier> StepBiomes
        {
            // The list is rebuilt on every read, and its indices are the group indices that
            // OpenGroup returns.
            get { return Steps.Select(s => s.Biome).Distinct().ToList(); }
        }

        // The biome group to show open: the one holding the next step, else the first step
        // not done, else none.
        internal static int OpenGroup(StepState[] states)
        {
            // Returns an index into StepBiomes. Example: if the Eikthyr step is the only Next, its
            // Biome is the Meadows group, so the result is 0. When every state is Done, the result
            // is -1.
            var biomes = StepBiomes;
            int next = Array.IndexOf(states, StepState.Next);
            if (next >= 0) return biomes.IndexOf(Steps[next].Biome);
            for (int i = 0; i < states.Length; i++)
                if (states[i] != StepState.Done) return biomes.IndexOf(Steps[i].Biome);
            return -1;
        }

        /// <summary>
        /// Example: (3, 5) gives "3 of 5 done". Any done count equal to or above total, including
        /// (0, 0), gives "All done".
        /// </summary>
        internal static string GroupProgress(int done, int total)
        {
            return done < total ? done + " of " + total + " done" : "All done";
        }

        // The groups the lectern splits the guide into. `Worker` marks a worker family.
        internal sealed class Group
        {
            internal readonly string Name;
            internal readonly bool Worker;
            internal readonly Entry[] Entries;
            /// <summary>
            /// The params array becomes Entries as given. FamiliesAt relies on this to build
            /// filtered copies without touching the originals.
            /// </summary>
            internal Group(string name, bool worker, params Entry[] entries)
            {
                Name = name; Worker = worker; Entries = entries;
            }
        }

        internal sealed class Entry
        {
            internal readonly string Prefab, Does;
            internal Entry(string prefab, string does)
            {
                Prefab = prefab; Does = does;
            }
        }

        /// <summary>
        /// Flattens every group's entries in group order. Because this is a property, Groups is
        /// read at call time and not while the class is being initialised.
        /// </summary>
        internal static IEnumerable<Entry> Entries
        {
            get { return Groups.SelectMany(g => g.Entries); }
        }

        /// <summary>
        /// The order of the groups here is the order families reach FamiliesAt and the page layout.
        /// </summary>
        internal static readonly Group[] Groups =
        {
            new Group("Basics", false,
                new Entry(Prefab, "Shows what each biome opens and a checklist of what to do."),
                new Entry("Fenvelor_CommandWand", "Right-click to build Fenvelor buildings. Left-click to give orders.")),
            new Group("Herdwarden", true,
                new Entry("Fenvelor_FarmPost", "Home for a Herdwarden, which harvests spare animals and collects eggs."),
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
                new Entry("Fenvelor_FieldRune", "Clears, levels and tills the ground within 30 m of you."),
                new Entry("Fenvelor_RaspberrySeedling", "Grows into a raspberry bush on tilled ground."),
                new Entry("Fenvelor_BlueberrySeedling", "Grows into a blueberry bush on tilled ground."),
                new Entry("Fenvelor_CloudberrySeedling", "Grows into a cloudberry bush on tilled ground."),
                new Entry("Fenvelor_LingonberrySeedling", "Grows into a lingonberry bush on tilled ground."),
                new Entry("Fenvelor_VineberrySeedling", "Grows into a vineberry bush on tilled ground.")),
            new Group("Grovetender", true,
                new Entry("Fenvelor_TreePost", "Home for two Grovetenders, which plant and fell trees."),
                new Entry("Fenvelor_TreeOffering", "Use it on a Grovetender shrine to summon two Grovetenders."),
                new Entry("Fenvelor_TreeActionRune", "Trees grow 4x faster while a Grovetender works there."),
                new Entry("Fenvelor_TreeHarvestRune", "Grovetenders fell trees 2x faster."),
                new Entry("Fenvelor_TreeCompanionUpgrade", "Two more Grovetenders join, for four per shrine."),
                new Entry("Fenvelor_AshwoodSapling", "Grows into an Ashlands tree. Plant it in the Ashlands."),
                new Entry("Fenvelor_YggdrasilShoot", "Grows into a Yggdrasil tree in the Meadows, Black Forest or Plains.")),
            new Group("Orebringer", true,
                new Entry("Fenvelor_MiningPost", "Home for up to 8 Orebringers, which dig ore into your chests."),
                new Entry("Fenvelor_MiningOffering", "Use it on an Orebringer shrine to summon one Orebringer."),
                new Entry("Fenvelor_MiningLodge", "Room for 20 Orebringers instead of 8."),
                new Entry("Fenvelor_MiningBeacon", "Orebringers can dig up to 1000 m away instead of 250 m."),
                new Entry("Fenvelor_MiningWard", "Orebringers mine and fly 1.5x faster."),
                new Entry("Fenvelor_MiningPit", "Orebringers with nothing left to mine dig ore here."),
                new Entry("Fenvelor_RenewalRune", "Refills a mined-out sunken crypt near an Orebringer shrine.")),
            new Group("Haulwright", true,
                new Entry("Fenvelor_HaulerPost", "Home for up to 3 Haulwrights, which carry items between chests."),
                new Entry("Fenvelor_HaulerOffering", "Use it on a Haulwright shrine to summon one Haulwright."),
                new Entry("Fenvelor_HaulerRelay", "Adds a 200 m hauling area. Use it to call the Haulwrights."),
                new Entry("Fenvelor_HaulerCargoRune", "Haulwrights carry 10 stacks instead of 5."),
                new Entry("Fenvelor_HaulerWindChime", "Haulwrights travel 25% faster."),
                new Entry("Fenvelor_HaulerCompanionRune", "Room for six Haulwrights instead of three.")),
            new Group("Netcaster", true,
                new Entry("Fenvelor_FishingPost", "Home for 2 Netcasters, which fish the water around it into your chests."),
                new Entry("Fenvelor_FishingOffering", "Use it on a Netcaster shrine to summon one Netcaster."),
                new Entry("Fenvelor_FishingJetty", "Room for 4 Netcasters instead of 2."),
                new Entry("Fenvelor_FishingChime", "Netcasters cast half again as fast."),
                new Entry("Fenvelor_FishingNet", "Every catch has a 50% chance of a second fish.")),
            new Group("Runekeeper", true,
                new Entry("Fenvelor_GeneralOffering", "Use it on a crafting station to summon a Runekeeper there."),
                new Entry("Fenvelor_GeneralActionRune", "Runekeepers craft two batches at once, and their smelters run 2x faster."),
                new Entry("Fenvelor_GeneralTravelChime", "Each Runekeeper can work up to 6 stations instead of 3."),
                new Entry("Fenvelor_GeneralCompanionUpgrade", "Each Runekeeper gets a companion that shares its stations.")),
            new Group("Hallmender", true,
                new Entry("Fenvelor_UpkeepPost", "Home for up to 4 Hallmenders, which repair buildings and keep fires lit."),
                new Entry("Fenvelor_UpkeepOffering", "Use it on a Hallmender shrine to summon one Hallmender."),
                new Entry("Fenvelor_UpkeepChime", "Hallmenders work half again as fast.")),
            new Group("Stonelayer", true,
                new Entry("Fenvelor_BuilderPost", "Home for up to 4 Stonelayers, which build the plans you place."),
                new Entry("Fenvelor_BuilderOffering", "Use it on a Stonelayer shrine to summon one Stonelayer."),
                new Entry("Fenvelor_MeasuringRod", "Places free plans of any piece you know, for the Stonelayers."),
                new Entry("Fenvelor_BuilderChime", "Stonelayers build half again as fast.")),
            new Group("Wildbringer", true,
                new Entry("Fenvelor_ForagePost", "Home for 4 Wildbringers, which pick what grows wild around it."),
                new Entry("Fenvelor_ForageOffering", "Use it on a Wildbringer shrine to summon one Wildbringer."),
                new Entry("Fenvelor_ForageCamp", "Room for 8 Wildbringers instead of 4."),
                new Entry("Fenvelor_ForageCairn", "Wildbringers can range up to 500 m instead of 100 m."),
                new Entry("Fenvelor_ForageLantern", "Wildbringers empty cleared dungeons (Hearthguards can clear them)."),
                new Entry("Fenvelor_ForageChime", "Wildbringers work half again as fast.")),
            new Group("Hearthguard", true,
                new Entry("Fenvelor_GuardPost", "Home for 4 Hearthguards, which fight and can guard other shrines."),
                new Entry("Fenvelor_GuardOffering", "Use it on a Hearthguard shrine to summon one Hearthguard."),
                new Entry("Fenvelor_GuardSpawner", "Brings creatures of a fitted trophy for the Hearthguards to fight."),
                new Entry("Fenvelor_GuardBrazier", "Hearthguards heal 3x faster, at the shrine and in the field."),
                new Entry("Fenvelor_GuardWatchtower", "Hearthguards can range up to 200 m instead of 50 m."),
                new Entry("Fenvelor_GuardHall", "Room for 8 Hearthguards instead of 4."),
                new Entry("Fenvelor_GuardTotem", "Spawner creatures come with 1 or 2 stars, for more loot.")),
            new Group("Serpents & storage", false,
                new Entry("FenvelorLightningRune", "Tames a weakened sea serpent (half the tries work)."),
                new Entry("Fenvelor_SerpentDepot", "A stop on a tamed serpent's route. Links chests within 30 m."),
                new Entry("Fenvelor_Vault", "Deephold: stores one kind of item, 75 stacks."),
                new Entry("Fenvelor_VaultUpgrade1", "Every Deephold within 10 m holds 200 stacks."),
                new Entry("Fenvelor_VaultUpgrade2", "Every Deephold within 10 m holds 500 stacks."),
                new Entry("Fenvelor_VaultUpgrade3", "Every Deephold within 10 m holds as much as you like.")),
            new Group("Worker status", false,
                new Entry("Fenvelor_ReevesBoard", "Shows which workers need you and where they are.")),
        };

        internal static Tier TierOf(string prefab)
        {
            // A prefab that WorkGates assigns to no tier falls back to Meadows, so it shows among
            // the first biome's entries.
            return WorkGates.ContentTier(prefab) ?? Tier.Meadows;
        }

        // The first biome still locked.
        internal static Tier? NextTier(Func<Tier, bool> open)
        {
            // Casting to Tier? makes FirstOrDefault return null when every tier is open, instead
            // of the enum's default value, which would be indistinguishable from a real locked
            // tier.
            return ProgressionTiers.All.Cast<Tier?>().FirstOrDefault(t => !open(t.Value));
        }

        internal static string TierWord(bool ready, bool open, bool next)
        {
            // Open outranks ready. Example: (false, true, false) still reads "Unlocked", while
            // (true, false, true) reads "Next biome" and (true, false, false) reads "Locked".
            return open ? "Unlocked" : ready ? next ? "Next biome" : "Locked" : "Checking…";
        }

        internal static string TierState(bool ready, bool open, bool firstLocked, string needs)
        {
            if (!open)
                return ready ? (firstLocked ? "Next biome: " : "Locked: ") + needs : "Checking…";
            return "Unlocked: you can make all of this now.";
        }

        // Each group's entries that belong to one biome, in their written order; groups left
        // empty are dropped.
        internal static List<Group> FamiliesAt(Tier tier)
        {
            // Builds new Group objects holding only the matching entries, keeping each group's
            // name and Worker flag. TierOf is evaluated again for every entry on each call.
            return Groups
                .Select(g => new Group(g.Name, g.Worker, g.Entries.Where(e => TierOf(e.Prefab) == tier).ToArray()))
                .Where(g => g.Entries.Length > 0)
                .ToList();
        }

        internal struct Run
        {
            /// <summary>
            /// Side is 0 for the left column and 1 for the right. Family indexes the cards list
            /// given to Pages. From is the first card in the run and To is one past the last.
            /// </summary>
            internal int Page, Side, Family, From, To;
        }

        /// <summary>
        /// Returns how many leading heights go in the left column, choosing the split that makes
        /// the taller column shortest. Candidates are tried from Count down to 0, and a later one
        /// must beat the best by more than 0.01. Ties therefore keep the larger split, with more in
        /// the left column. Example: heights 10, 10, 10 with gap 2 give 34, 22, 22, 34 for splits
        /// 3, 2, 1, 0, so the result is 2. An empty list returns 0.
        /// </summary>
        internal static int Split(IList<float> heights, float gap)
        {
            int split = heights.Count;
            float worst = float.MaxValue;
            for (int at = heights.Count; at >= 0; at--)
            {
                float height = Mathf.Max(Column(heights, 0, at, gap), Column(heights, at, heights.Count, gap));
                if (height < worst - 0.01f)
                {
                    worst = height;
                    split = at;
                }
            }
            return split;
        }

        /// <summary>
        /// Adds the heights from `from` up to but not including `to`, with one gap between
        /// neighbours and none before the first. Example: 10 and 10 with gap 2 give 22. An empty
        /// range gives 0.
        /// </summary>
        internal static float Column(IList<float> heights, int from, int to, float gap)
        {
            float used = 0f;
            for (int i = from; i < to; i++)
                used += heights[i] + (i > from ? gap : 0f);
            return used;
        }

        // Fills the columns in the order a book is read: down the left and then down the
        // right of each page. `from` and `to` are indices of one family's entries. A family
        // that does not fit in the column already being filled starts on the next one, and
        // one too long for an empty column carries on over the following columns.
        internal static List<Run> Pages(IList<float[]> cards, float title, float cardGap, float familyGap, float room)
        {
            // Each run is one family's slice of cards within a single column. A family with no
            // cards produces no run.
            var runs = new List<Run>();
            int page = 0, side = 0;
            float used = 0f;
            // The local function changes the captured used, side and page, moving right on the
            // same page and then to the left of the next page.
            void NextColumn()
            {
                used = 0f;
                if (++side == 2)
                {
                    side = 0;
                    page++;
                }
            }
            for (int f = 0; f < cards.Count; f++)
            {
                int from = 0;
                while (from < cards[f].Length)
                {
                    // The family gap is only added below something already in the column. Every
                    // slice, including a continuation, pays for its own title.
                    float start = used > 0f ? used + familyGap : 0f;
                    float keep = start + title;
                    int through = from;
                    // The greedy fill adds cards while they fit within room, with a cardGap before
                    // every card but the first and 0.01 of tolerance for float error.
                    while (through < cards[f].Length && keep + (through > from ? cardGap : 0f) + cards[f][through] <= room + 0.01f)
                    {
                        keep += (through > from ? cardGap : 0f) + cards[f][through];
                        through++;
                    }
                    // If the whole rest of the family does not fit and the column is not empty,
                    // the family moves to a fresh column even when some cards would have fit. It
                    // is then split only if it is too long for an empty column.
                    if (through < cards[f].Length && used > 0f)
                    {
                        NextColumn();
                        continue;
                    }
                    // When not even one card fits in an empty column, one card is placed anyway so
                    // the loop always advances. That column then overflows room.
                    if (through == from)
                    {
                        keep += cards[f][through];
                        through++;
                    }
                    // Example with room 100, title 10, cardGap 2 and familyGap 5: cards 30, 30, 30
                    // fill 10+30+2+30=72, and adding the third would reach 104, so the run is page
                    // 0, side 0, cards 0 to 2. The last card then goes to side 1. A following
                    // family with a card of 50 would need 40+5+10+50=105, so it starts page 1.
                    runs.Add(new Run { Page = page, Side = side, Family = f, From = from, To = through });
                    used = keep;
                    from = through;
                    // A finished family leaves the column open for the next family. Only a family
                    // with cards left moves on.
                    if (from < cards[f].Length) NextColumn();
                }
            }
            return runs;
        }

        internal static string PageText(int page, int pages)
        {
            // Pages are counted from zero internally, so page 0 of 3 shows as "1 / 3".
            return (page + 1) + " / " + pages;
        }

        internal static string TargetLabel(WorkGates.TargetKind kind)
        {
            switch (kind)
            {
                case WorkGates.TargetKind.Plant: return "Plants";
                case WorkGates.TargetKind.Tree: return "Trees";
                case WorkGates.TargetKind.Animal: return "Animals";
                // Every TargetKind value not named above, including any added later, is labelled
                // "Ores".
                default: return "Ores";
            }
        }

        internal static string KindName(Kind kind)
        {
            // Every other kind uses its enum name, for example Kind.Netcaster gives "Netcaster
            // shrine".
            return kind == Kind.Serpent ? "Sea serpent" : kind == Kind.Runekeeper ? "Runekeeper home" : kind + " shrine";
        }

        internal static string Where(string biome, Vector3 viewer, Vector3 at)
        {
            // The distance is measured in the x–z plane only, so height differences are ignored.
            float dx = at.x - viewer.x, dz = at.z - viewer.z;
            float meters = Mathf.Sqrt(dx * dx + dz * dz);
            // Example: viewer at the origin and target at (300, 50, 400) gives 500 m at about 37
            // degrees, so the text is "500 m north-east". Anything under 30 m is "here" and gets
            // no direction.
            string route = meters < 30f ? "here" : Distance(meters) + " " + Compass(dx, dz);
            // BiomeName returns an empty string for unnamed biomes, and in that case the route is
            // shown without a prefix.
            return string.IsNullOrEmpty(biome) ? route : biome + ", " + route;
        }

        internal static string Distance(float meters)
        {
            // The cut-off is 999.5 rather than 1000 so that a value that would round to "1000 m"
            // shows as "1.0 km". Example: 999.4 gives "999 m", while 1234 gives "1.2 km". The
            // invariant culture keeps the decimal point a dot.
            return meters < 999.5f
                ? meters.ToString("0", CultureInfo.InvariantCulture) + " m"
                : (meters / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        /// <summary>
        /// Runs clockwise in 45-degree steps starting from north, matching the index Compass
        /// computes.
        /// </summary>
        private static readonly string[] Directions =
            { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };

        internal static string Compass(float dx, float dz)
        {
            // Passing dx first measures the angle from +z toward +x, so +z reads as north and +x
            // as east.
            float degrees = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            if (degrees < 0f) degrees += 360f;
            // Math.Round rounds halves to even by default, so 22.5 degrees gives north and 67.5
            // degrees gives east. The % 8 folds anything at 337.5 degrees or more, which rounds to
            // 8, back to north.
            return Directions[(int)Math.Round(degrees / 45f) % 8];
        }

        internal static string BiomeName(int biome)
        {
            // The int is read as a Heightmap.Biome value. A biome that ProgressionTiers does not
            // map, other than Ocean, yields an empty name.
            var name = (Heightmap.Biome)biome;
            Tier tier;
            if (ProgressionTiers.TryTier(name, out tier)) return ProgressionTiers.Name(tier);
            return name == Heightmap.Biome.Ocean ? "Ocean" : "";
        }
    }
}
