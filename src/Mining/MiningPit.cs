/*
 * Runs a worker's job at a mine pit. It works out which ores the post's biome, a nearby ocean, the
 * ore filter, progression gates and the fitted pickaxe allow. It then picks one by time and worker
 * slot and digs it for a paced interval into the worker's cargo. Job builds the dig target, Start
 * chooses the ore and sets the deadline, and Work adds one item when the deadline passes, then
 * continues, delivers or pauses. Gold ore spends one charge from cargo; without one, ChargeJob
 * sends the worker to a linked chest and TakeCharge, Plan and Settle move a single charge through
 * a recorded transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Fishing;
using Fenvelor.Hauling;
using Fenvelor.Progression;
using UnityEngine;

namespace Fenvelor.Mining
{
    internal static class MiningPit
    {
        /// <summary>
        /// Is and IsCharge compare a job's Section against these two values, so a job with 20004 is
        /// a pit dig and one with 20005 is a charge pickup. Load caps both the finds per trip and
        /// the number of bag slots built from cargo.
        /// </summary>
        internal const int Section = 20004, ChargeSection = 20005, Load = 10;
        internal const string Charge = "BombDynamite", Gold = "GoldOre", Chitin = "Chitin", Name = "the Orebringer mine";
        internal const string PositionKey = "fenvelor.mining.pit.position.v1";
        internal const string ReceiptKey = "fenvelor.mining.charge.receipt.v1";
        internal const string NoCharge = "No Ember Charge in the linked chests";
        internal const float DrawSeconds = 120f;
        /// <summary>
        /// DrawTicks is both the base dig time handed to MiningWork.Paced and the period of the
        /// Turn rotation, so the chosen ore advances once every 120 seconds of game ticks.
        /// </summary>
        internal static readonly long DrawTicks = 120L * TimeSpan.TicksPerSecond;
        /// <summary>
        /// Biome flags compared with the int cast of WorldGenerator.GetBiome. Pool and GivesGold
        /// match with ==, so a biome value only finds an entry when it equals exactly one flag.
        /// Ocean is only used to detect water near the post.
        /// </summary>
        internal const int Meadows = 1 << 0, Swamp = 1 << 1, Mountain = 1 << 2, BlackForest = 1 << 3, Plains = 1 << 4, AshLands = 1 << 5, DeepNorth = 1 << 6, Ocean = 1 << 8, Mistlands = 1 << 9;
        /// <summary>
        /// Table order is the draw order that Turn indexes into, and ToolTier's scan looks for
        /// every ore listed here plus Chitin.
        /// </summary>
        internal static readonly (int Biome, string[] Ores)[] Biomes =
        {
            (Meadows, new[] { "Stone" }),
            (BlackForest, new[] { "CopperOre", "TinOre", "Stone" }),
            (Swamp, new[] { "IronScrap" }),
            (Mountain, new[] { "SilverOre", "Obsidian" }),
            (Plains, new[] { "Stone" }),
            (Mistlands, new[] { "BlackMarble", "CopperScrap", "IronScrap" }),
            (AshLands, new[] { "FlametalOreNew", "Grausten" }),
            (DeepNorth, new[] { "Ice", "GoldOre" })
        };
        /// <summary>
        /// Sea-survey cache keyed by post uid; SeaInRange fills it, and Forget or the 64-entry
        /// limit empties it.
        /// </summary>
        static readonly Dictionary<ZDOID, Sea> seas = new Dictionary<ZDOID, Sea>();
        internal static bool Is(int section) => section == Section;
        internal static bool IsCharge(int section) => section == ChargeSection;
        internal static bool Shared(int section) => Is(section) || IsCharge(section);
        /// <summary>
        /// Concatenates the ores of every matching entry and appends Chitin once when water is
        /// near. For example, Mountain with sea gives SilverOre, Obsidian, Chitin. A biome with no
        /// entry gives an empty pool unless sea adds Chitin.
        /// </summary>
        internal static List<string> Pool(int biome, bool sea)
        {
            var pool = Biomes.Where(b => b.Biome == biome).SelectMany(b => b.Ores).ToList();
            if (sea && !pool.Contains(Chitin))
                pool.Add(Chitin);
            return pool;
        }
        /// <summary>
        /// Index into a list of count items: whole DrawTicks periods elapsed plus the slot, modulo
        /// count, with a negative slot treated as 0. Example: count 3, at = 5.5 periods, slot 2
        /// gives (5 + 2) % 3 = 1. It returns -1 for an empty list, so callers only use it after
        /// checking the count.
        /// </summary>
        internal static int Turn(int count, long at, int slot) => count <= 0 ? -1 : (int)((at / DrawTicks + Math.Max(0, slot)) % count);
        /// <summary>
        /// Three ores get an explicit progression tier, Stone and Chitin get no gate (null), and
        /// every other ore takes its gate from WorkGates.Ore.
        /// </summary>
        internal static Gate? GateOf(string item)
        {
            return item switch
            {
                "BlackMarble" => new Gate(Tier.Mistlands, item),
                "Grausten" => new Gate(Tier.Ashlands, item),
                "Ice" => new Gate(Tier.DeepNorth, item),
                "Stone" or Chitin => null,
                _ => WorkGates.Ore(new[] { item })
            };
        }
        /// <summary>
        /// Only a positive stack whose drop prefab is named BombDynamite counts as a charge.
        /// </summary>
        internal static bool IsCharge(ItemDrop.ItemData item) => item != null && item.m_stack > 0 && item.m_dropPrefab && item.m_dropPrefab.name == Charge;
        internal static int Charges(List<ItemDrop.ItemData> cargo) => cargo.Where(IsCharge).Sum(i => i.m_stack);
        /// <summary>
        /// A stored pit position of Vector3.zero counts as unset, so a post is not ready until the
        /// position key holds another value.
        /// </summary>
        internal static bool Ready(ZDO post) => MiningAttachment.Active(post, 3) && post.GetVec3(PositionKey, Vector3.zero) != Vector3.zero;
        internal static Vector3 Position(ZDO post) => post?.GetVec3(PositionKey, Vector3.zero) ?? Vector3.zero;
        /// <summary>
        /// Places worker slots around the pit on a golden-angle spiral so workers do not stand on
        /// one point. The radius cycles through 0.3, 0.467, 0.633 and 0.8 with slot % 4; slot 5
        /// gets angle 12.0 rad and radius 0.467.
        /// </summary>
        internal static Vector3 Spot(Vector3 pit, int slot)
        {
            var angle = slot * 2.39996f;
            var radius = 0.3f + 0.5f * (slot % 4) / 3f;
            return pit + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
        }
        /// <summary>
        /// Lowest pickaxe tier per ore, valid only for the ZNetScene stored in tierScene; a new
        /// scene forces a rebuild.
        /// </summary>
        static Dictionary<string, int> tiers;
        static ZNetScene tierScene;
        /// <summary>
        /// Builds the table by scanning scene prefabs once, then answers lookups. A missing scene
        /// or an ore that no deposit drops returns int.MaxValue, which Draws treats as undrawable.
        /// Without a scene nothing is cached, so a later call retries.
        /// </summary>
        internal static int ToolTier(string item)
        {
            var scene = ZNetScene.instance;
            if (!scene || scene.m_prefabs == null) return int.MaxValue;
            if (tiers == null || tierScene != scene)
            {
                tiers = new Dictionary<string, int>(StringComparer.Ordinal);
                tierScene = scene;
                var wanted = new HashSet<string>(Biomes.SelectMany(b => b.Ores).Append(Chitin), StringComparer.Ordinal);
                var names = new List<string>();
                foreach (var prefab in scene.m_prefabs)
                {
                    // Skips build pieces, damageable structures, containers and characters, so
                    // only natural deposits add entries.
                    if (!prefab || prefab.GetComponent<Piece>() || prefab.GetComponent<WearNTear>() || prefab.GetComponent<Container>() || prefab.GetComponent<Character>()) continue;
                    // A prefab with several mining components is classed in the order MineRock5,
                    // then MineRock, then Destructible.
                    var kind = prefab.GetComponent<MineRock5>() ? MiningState.Kind.MineRock5 : prefab.GetComponent<MineRock>() ? MiningState.Kind.MineRock : prefab.GetComponent<Destructible>() ? MiningState.Kind.Destructible : MiningState.Kind.None;
                    if (kind == MiningState.Kind.None) continue;
                    MiningTargets.DropNames(prefab, kind, names);
                    var minimum = MiningTargets.MinToolTier(prefab, kind);
                    foreach (var name in names)
                        if (wanted.Contains(name) && (!tiers.TryGetValue(name, out var best) || minimum < best)) tiers[name] = minimum;
                }
                // Runs on each rebuild, warning once per listed ore that no deposit drops.
                foreach (var missing in wanted.Where(w => !tiers.ContainsKey(w)))
                    Jotunn.Logger.LogWarning($"Fenvelor: no native deposit drops {missing}; the Orebringer mine never draws it.");
            }
            return tiers.TryGetValue(item, out var found) ? found : int.MaxValue;
        }
        /// <summary>
        /// Reports whether the survey around the post within its mining radius finds any Ocean
        /// cell. A cached answer is reused only while the post's position and radius are unchanged
        /// and less than 60 seconds of unscaled time have passed. Once 64 entries exist, the whole
        /// cache is dropped.
        /// </summary>
        internal static bool SeaInRange(ZDO post)
        {
            if (post == null || WorldGenerator.instance == null) return false;
            var anchor = post.GetPosition();
            var radius = MiningPost.Radius(post);
            if (seas.TryGetValue(post.m_uid, out var seen) && seen.Anchor == anchor && seen.Radius == radius && Time.unscaledTime - seen.At < 60f)
                return seen.Found;
            if (seas.Count >= 64) seas.Clear();
            var world = WorldGenerator.instance;
            // Uses a water level of 30 when no ZoneSystem is present.
            var level = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
            var found = FishingCatalog.Survey(anchor, radius, (x, z) => world.GetHeight(x, z), (x, z) => (int)world.GetBiome(x, z), level).Any(w => w.Biome == Ocean);
            seas[post.m_uid] = new Sea { Anchor = anchor, Radius = radius, At = Time.unscaledTime, Found = found };
            return found;
        }
        internal static bool GivesGold(ZDO post)
        {
            // In the table only DeepNorth lists GoldOre, so this is true only for posts in that
            // biome.
            var biome = Biome(post);
            return Biomes.Any(b => b.Biome == biome && b.Ores.Contains(Gold));
        }
        /// <summary>
        /// Returns 0 without a post or world generator; 0 matches no table entry.
        /// </summary>
        internal static int Biome(ZDO post) => post == null || WorldGenerator.instance == null ? 0 : (int)WorldGenerator.instance.GetBiome(post.GetPosition().x, post.GetPosition().z);
        /// <summary>
        /// Drops both caches so the next ToolTier and SeaInRange calls rebuild from the current
        /// scene and world.
        /// </summary>
        internal static void Forget()
        {
            tiers = null;
            tierScene = null;
            seas.Clear();
        }
        sealed class Sea
        {
            internal Vector3 Anchor;
            internal float Radius, At;
            internal bool Found;
        }
        /// <summary>
        /// Filters the pool in a fixed order: ores unticked on the Ores tab, ores without an item
        /// prefab, progression gates, then pickaxe tier. Gold skips the tier check because it
        /// spends a charge instead. With nothing left, reason prefers a tier message, then a gate
        /// message, then the unticked note, then the default. Only the first message of each kind
        /// is kept.
        /// </summary>
        internal static List<string> Draws(ZDO post, ItemDrop.ItemData tool, out string reason)
        {
            reason = null;
            var drawn = new List<string>();
            if (post == null || tool == null)
            {
                reason = "Fit a pickaxe";
                return drawn;
            }
            var pool = Pool(Biome(post), SeaInRange(post));
            if (pool.Count == 0)
            {
                reason = "The ground here gives nothing to dig";
                return drawn;
            }
            var skipped = MiningOreFilter.Skipped(post);
            // True when the world-level-locked-tools global key is set. MiningStrike.ToolAllowed
            // receives it with the tool's and the game's world levels.
            var step = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.WorldLevelLockedTools);
            string gated = null, gear = null;
            var off = false;
            foreach (var item in pool)
            {
                if (skipped.Contains(item)) { off = true; continue; }
                if (!ObjectDB.instance || !ObjectDB.instance.GetItemPrefab(item)) continue;
                if (!WorkGates.Open(GateOf(item), out var blocked)) { gated = gated ?? blocked; continue; }
                if (item != Gold)
                {
                    var tool_tier = ToolTier(item);
                    if (tool_tier == int.MaxValue) continue; // nothing strikes it
                    if (!MiningStrike.ToolAllowed(tool_tier, tool.m_shared.m_toolTier, tool.m_worldLevel, Game.m_worldLevel, step)) { gear = gear ?? $"Needs a tier {tool_tier} pickaxe for {WorkGates.ItemName(item)}"; continue; }
                }
                drawn.Add(item);
            }
            if (drawn.Count == 0) reason = gear ?? gated ?? (off ? "Everything the mine gives here is unticked on the Ores tab" : "The ground here gives nothing to dig");
            return drawn;
        }
        /// <summary>
        /// Lists the raw pool, without ore filters, gates or tool checks, and adds the charge note
        /// only when gold is in it.
        /// </summary>
        internal static string Describe(ZDO post)
        {
            if (post == null) return "";
            var pool = Pool(Biome(post), SeaInRange(post));
            if (pool.Count == 0) return "Nothing to dig here";
            return "Digs here: " + string.Join(", ", pool.Select(WorkGates.ItemName))
                + (pool.Contains(Gold) ? $"\nEach {WorkGates.ItemName(Gold)} uses one {WorkGates.ItemName(Charge)} from a linked chest" : "");
        }
        /// <summary>
        /// Returns null with no reason when the pit is not ready. When no ore can be drawn, it
        /// returns null with the Draws reason prefixed. Otherwise the job is a zero-size MineRock
        /// target at this worker's slot spot next to the pit.
        /// </summary>
        internal static MiningState.Job Job(ZDO post, MiningState s, ItemDrop.ItemData tool, out string reason)
        {
            reason = null;
            if (!Ready(post)) return null;
            if (Draws(post, tool, out reason).Count == 0)
            {
                reason = "Nothing to dig in the mine: " + reason;
                return null;
            }
            var center = Spot(Position(post), s.Slot);
            return new MiningState.Job
            {
                Deposit = post.m_uid,
                DepositPrefab = post.GetPrefab(),
                DepositPosition = Position(post),
                DepositName = Name,
                Kind = MiningState.Kind.MineRock,
                Section = Section,
                Center = center,
                BoundsMin = center,
                BoundsMax = center
            };
        }
        /// <summary>
        /// Advances one dig tick. It checks in order that the pit exists, that the post is enabled
        /// and that a tool is fitted, then starts a draw if not digging, and waits until
        /// ExtractUntil. After that it adds one item to cargo and either ends the trip, switches to
        /// a target from MiningTargets.Select, or goes back to Claimed so the next call draws
        /// again.
        /// </summary>
        internal static void Work(ZDO record, MiningState s, ZDO post, ZDO worker)
        {
            var job = s.Current;
            var now = MiningWork.Now;
            if (!Ready(post))
            {
                MiningWork.Wait(record, s, "The Orebringer mine is gone — looking for work", 0L);
                return;
            }
            if (PostWork.Disabled(post))
            {
                // A disabled post still sends carried ore home before idling.
                if (!FarmCargo.Empty(s.Cargo)) { s.Current = null; MiningWork.BeginDeliver(record, s, post); }
                else MiningWork.Wait(record, s, "Work disabled - idle at shrine", MiningWork.RetryTicks);
                return;
            }
            var tool = MiningPost.ReadTool(post);
            if (tool == null) { MiningWork.Wait(record, s, MiningPost.SetupGap(post) ?? "Fit a pickaxe", MiningWork.RetryTicks); return; }
            if (job.Stage != MiningState.Stage.Digging) { Start(record, s, post, tool); return; }
            // Returns without saving while the dig timer runs; the caller keeps calling until the
            // deadline passes.
            if (now < job.ExtractUntil) return;
            var ore = job.Drops.Count > 0 ? job.Drops[0] : null;
            var bag = HaulerWork.Bag(FarmCargo.Unpack(s.Cargo), Load);
            var prefab = ore != null && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(ore) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // Only gold looks for a charge, and the first charge in the bag is the one spent.
            var fuel = ore == Gold ? bag.GetAllItems().FirstOrDefault(IsCharge) : null;
            string disposition;
            if (!drop) disposition = "Nothing came up";
            else if (ore == Gold && fuel == null) disposition = $"No {WorkGates.ItemName(Charge)} left for {WorkGates.ItemName(Gold)}";
            else
            {
                // The find is a fresh copy of the prefab's item: stack 1, quality 1, base variant
                // and the current world level clamped to 0..255 to fit a byte.
                var one = drop.m_itemData.Clone();
                one.m_dropPrefab = prefab;
                one.m_stack = 1;
                one.m_quality = 1;
                one.m_variant = 0;
                one.m_worldLevel = (byte)Mathf.Clamp(Game.m_worldLevel, 0, 255);
                FarmCargo.Transfer(bag, new() { one }, out var moved);
                // Nothing moved means the bag is full, so the worker delivers without counting a
                // find.
                if (moved.Sum(i => i.m_stack) == 0)
                {
                    s.Current = null;
                    MiningWork.BeginDeliver(record, s, post);
                    return;
                }
                // The charge is spent only after the gold is in the bag, and its entry is removed
                // when its stack reaches zero.
                if (fuel != null && --fuel.m_stack <= 0) bag.GetAllItems().Remove(fuel);
                s.Cargo = FarmCargo.Pack(bag.GetAllItems());
                job.Found += 1;
                disposition = $"Dug up {WorkGates.ItemName(ore)} in the mine ({job.Found} of {Load})";
            }
            // The trip ends after Load finds or when cargo has no free slot, whichever comes
            // first.
            if (job.Found >= Load || MiningGather.FreeSlots(s.Cargo) < 1)
            {
                s.Current = null;
                s.Status = disposition;
                MiningWork.BeginDeliver(record, s, post);
                return;
            }
            var next = MiningTargets.Select(post, s, worker.GetPosition(), tool, MiningPost.Radius(post), now, out var target_reason, out _);
            MiningRenewal.Note(record);
            if (next != null)
            {
                MiningWork.Begin(record, s, post, worker, next, tool, MiningPost.Radius(post));
                return;
            }
            // Claimed makes the next Work call go through Start, which draws a new ore for the
            // current turn.
            job.Stage = MiningState.Stage.Claimed;
            s.Status = disposition;
            MiningRecord.Save(record, s);
        }
        /// <summary>
        /// Draws the ore for this period and slot. For gold with no charge in cargo, it first tries
        /// to send the worker to fetch one. If no chest has a charge, it falls back to a non-gold
        /// ore from a second rotation, or gives up when gold was the only draw. Digging time is
        /// DrawTicks passed through MiningWork.Paced.
        /// </summary>
        static void Start(ZDO record, MiningState s, ZDO post, ItemDrop.ItemData tool)
        {
            var job = s.Current;
            var now = MiningWork.Now;
            var draws = Draws(post, tool, out var reason);
            if (draws.Count == 0) { Leave(record, s, post, "Nothing to dig in the mine: " + reason); return; }
            var turn = Turn(draws.Count, now, s.Slot);
            var ore = draws[turn];
            var charge_shortfall = false;
            if (ore == Gold && Charges(FarmCargo.Unpack(s.Cargo)) == 0)
            {
                var charge = ChargeJob(post, out var source);
                if (charge != null)
                {
                    MiningWork.Begin(record, s, post, MiningRecord.Worker(record, s), charge, tool, MiningPost.Radius(post));
                    return;
                }
                var others = draws.Where(d => d != Gold).ToList();
                if (others.Count == 0) { Leave(record, s, post, NoCharge + " — put some in for " + WorkGates.ItemName(Gold)); return; }
                // Example: DeepNorth draws Ice and GoldOre, so others is just Ice and Turn(1, ...)
                // always picks it.
                ore = others[Turn(others.Count, now, s.Slot)];
                charge_shortfall = true;
            }
            job.Drops.Clear();
            job.Drops.Add(ore);
            job.Stage = MiningState.Stage.Digging;
            job.DigAt = now;
            job.ExtractUntil = now + MiningWork.Paced(DrawTicks, post);
            s.Status = charge_shortfall ? NoCharge + " — digging " + WorkGates.ItemName(ore) + " instead" : "Digging " + WorkGates.ItemName(ore) + " in the mine";
            MiningRecord.Save(record, s);
        }
        /// <summary>
        /// Gives up the pit: cargo is delivered if any is carried; otherwise the worker waits
        /// RefusedRetryTicks.
        /// </summary>
        static void Leave(ZDO record, MiningState s, ZDO post, string reason)
        {
            if (!FarmCargo.Empty(s.Cargo)) { s.Current = null; s.Status = reason; MiningWork.BeginDeliver(record, s, post); }
            else MiningWork.Wait(record, s, reason, MiningWork.RefusedRetryTicks);
        }
        /// <summary>
        /// Returns a pickup job for the first linked chest that passes validation and holds a
        /// charge. The target is 0.8 above the link position, and the deposit id is the chest
        /// view's uid. It returns null with no outputs or no such chest.
        /// </summary>
        internal static MiningState.Job ChargeJob(ZDO post, out FarmStorageState.Link source)
        {
            source = null;
            var outputs = MiningOutputs.Of(post);
            if (outputs == null) return null;
            foreach (var link in outputs.Chests)
            {
                if (MiningOutputs.Validate(post, link, out var chest) != null || !chest) continue;
                chest.Load();
                if (!chest.GetInventory().GetAllItems().Any(IsCharge)) continue;
                var view = WorkerContainerTransaction.View(chest);
                source = link;
                var target = link.Position + Vector3.up * 0.8f;
                return new() { Deposit = view.GetZDO().m_uid, DepositPrefab = view.GetZDO().GetPrefab(), DepositPosition = link.Position, DepositName = HaulerUI.ChestName(link, chest),
                    Kind = MiningState.Kind.MineRock, Section = ChargeSection, Center = target, BoundsMin = target, BoundsMax = target };
            }
            return null;
        }
        /// <summary>
        /// True while a charge pickup has a recorded transaction id, that is, after planning and
        /// before Settle clears it.
        /// </summary>
        internal static bool ChargePending(MiningState s) => s.Phase == MiningState.Step.Gather && s.Current != null && IsCharge(s.Current.Section) && s.Operation != Guid.Empty;
        /// <summary>
        /// Dry run of moving one charge: works on copies and returns 1 when a single charge fits
        /// into the Load-slot bag built from cargo, otherwise 0. The out parameters are always set,
        /// and stay plain copies when it returns 0. The chest copy loses one charge, and its stack
        /// entry is removed at 1.
        /// </summary>
        internal static int Plan(Inventory chest, List<ItemDrop.ItemData> cargo, out Inventory afterChest, out List<ItemDrop.ItemData> afterCargo)
        {
            afterChest = FarmCargo.CopyInventory(chest);
            afterCargo = cargo.Select(i => i.Clone()).ToList();
            // More cargo entries than bag slots counts as no room.
            if (cargo.Count > Load) return 0;
            var fuel = afterChest.GetAllItems().FirstOrDefault(IsCharge);
            if (fuel == null) return 0;
            var bag = HaulerWork.Bag(cargo, Load);
            var one = fuel.Clone();
            one.m_stack = 1;
            var returned = FarmCargo.Transfer(bag, new() { one }, out _);
            if (returned.Sum(i => i.m_stack) > 0) return 0;
            if (fuel.m_stack <= 1) afterChest.GetAllItems().Remove(fuel);
            else fuel.m_stack -= 1;
            afterCargo = bag.GetAllItems().ToList();
            return 1;
        }
        /// <summary>
        /// Two paths, chosen by whether a transaction id exists. With one, the pickup resumes
        /// settling. Without one, a new pickup is validated and planned. Only the chest view's
        /// owner acts. "Chest in use" and "Transfer pending" validation results are not treated as
        /// failures, since the in-use and pending-transfer checks below wait on those states
        /// instead.
        /// </summary>
        internal static void TakeCharge(ZDO record, MiningState s, MiningNetwork.Command c)
        {
            var job = s.Current;
            var settling = s.Operation != Guid.Empty;
            var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(job.Deposit) : null;
            var chest = go ? go.GetComponent<Container>() : null;
            var view = chest ? WorkerContainerTransaction.View(chest) : null;
            if (!view || !view.IsValid() || view.GetZDO().GetPrefab() != job.DepositPrefab)
            {
                if (settling) MiningWork.Status(record, s, "Taking an Ember Charge — chest not loaded here; transfer retained");
                else if (ZDOMan.instance?.GetZDO(job.Deposit) != null) MiningWork.Status(record, s, "Waiting for " + job.DepositName + " to load");
                else Done(record, s, "The chest is gone");
                return;
            }
            if (!view.IsOwner()) return;
            if (settling) { Settle(record, s, chest, c); return; }
            var unit = MiningRecord.Worker(record, s);
            var post = MiningRecord.Post(s);
            if (c.Gone || unit == null) return;
            // Confirms the chest is still among the post's links by finding each link's storage
            // within 2 m and comparing its uid with the job's deposit.
            var link = MiningOutputs.Of(post)?.Chests.FirstOrDefault(l => FarmStorage.Find(l.Position, 2f, "fenvelor.storage.identity.v1", l.Chest, l.Prefab)?.m_uid == job.Deposit);
            string reason = link == null ? "No longer linked" : MiningOutputs.Validate(post, link, out _);
            if (reason != null && reason != "Chest in use" && reason != "Transfer pending") { Done(record, s, reason + " — no Ember Charge taken"); return; }
            // 6.25 is 2.5 m squared; Settle's check uses the same reach.
            if ((unit.GetPosition() - chest.transform.position).sqrMagnitude > 6.25f) { Done(record, s, "Too far from " + job.DepositName + " — looking for work"); return; }
            if (chest.IsInUse()) { MiningWork.Status(record, s, "Waiting for " + job.DepositName + " (in use)"); return; }
            if (WorkerResources.Prepared(view.GetZDO())) { MiningWork.Status(record, s, "Waiting for " + job.DepositName + " (another transfer is settling)"); return; }
            chest.Load();
            if (Plan(chest.GetInventory(), FarmCargo.Unpack(s.Cargo), out var after, out var carry) == 0) { Done(record, s, chest.GetInventory().GetAllItems().Any(IsCharge) ? "No room for an Ember Charge" : "No Ember Charge left in " + job.DepositName); return; }
            // Records the chest bytes before and after plus the cargo after, and saves them before
            // committing. If Commit does not finish now, later calls see Operation set and go
            // straight to Settle with the same snapshots.
            s.Operation = Guid.NewGuid();
            s.Before = FarmCargo.InventoryBytes(chest.GetInventory());
            s.After = FarmCargo.InventoryBytes(after);
            s.CargoAfter = FarmCargo.Pack(carry);
            job.Found = 1;
            s.Phase = MiningState.Step.Gather;
            s.Status = "Taking an Ember Charge from " + job.DepositName;
            MiningRecord.Save(record, s);
            Settle(record, s, chest, c);
        }
        /// <summary>
        /// Commits the recorded chest change under a receipt key unique to this worker slot. The
        /// callback approves only while the command is live, the worker exists with health above
        /// zero (60 when unset), stays within 2.5 m and StillPlanned holds. If neither committed
        /// nor discarded, the transaction is kept and only the status updates. Either other outcome
        /// clears it and ends the pickup.
        /// </summary>
        static void Settle(ZDO record, MiningState s, Container chest, MiningNetwork.Command c)
        {
            var job = s.Current;
            var data = new ZPackage();
            HaulerState.WriteGuid(data, s.Worker);
            HaulerState.WriteGuid(data, s.Operation);
            var done = WorkerContainerTransaction.Commit(chest, s.Worker, s.Operation, c.Until, s.Before, s.After, ReceiptKey + "." + s.SlotIdentity.ToString("N"), data.GetArray(),
                () => { var unit = MiningRecord.Worker(record, s); return !c.Gone && unit != null && unit.GetFloat(ZDOVars.s_health, 60f) > 0f && (unit.GetPosition() - chest.transform.position).sqrMagnitude <= 6.25f && StillPlanned(s, chest.GetInventory()); },
                out var discarded, out var reason);
            if (!done && !discarded) { MiningWork.Status(record, s, reason); return; }
            if (done) s.Cargo = s.CargoAfter;
            s.ClearTransaction();
            Done(record, s, done ? "Took an Ember Charge from " + job.DepositName : "Ember Charge left in " + job.DepositName + " (transfer cancelled before item changes)");
        }
        /// <summary>
        /// Replays Plan on the saved before-snapshot, sized to the live chest, with current cargo.
        /// It holds only if the results match the saved after bytes and cargo-after exactly, so any
        /// cargo change since planning stops the commit.
        /// </summary>
        static bool StillPlanned(MiningState s, Inventory chest) => Plan(FarmCargo.RestoreInventory(s.Before, chest.GetWidth(), chest.GetHeight()), FarmCargo.Unpack(s.Cargo), out var after, out var carry) > 0 && FarmCargo.Equal(FarmCargo.InventoryBytes(after), s.After) && FarmCargo.Equal(FarmCargo.Pack(carry), s.CargoAfter);
        /// <summary>
        /// Ends the current job. Full cargo goes to delivery, otherwise the worker idles, and a
        /// disabled post is flagged to replan after this action.
        /// </summary>
        static void Done(ZDO record, MiningState s, string status)
        {
            s.Current = null;
            s.RetryAt = 0L;
            s.Phase = MiningGather.FreeSlots(s.Cargo) < 1 ? MiningState.Step.Deliver : MiningState.Step.Idle;
            s.Status = status;
            if (PostWork.Disabled(MiningRecord.Post(s))) s.ReplanAfterAction = true;
            MiningRecord.Save(record, s);
        }
    }
}
