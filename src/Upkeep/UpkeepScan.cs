/*
 * Finds repair and refuel work around a shrine and lets the local player pick the shrine's fuel
 * chests with the command wand. UpkeepScan.Of returns a per-shrine Area, rebuilt by Scan at most
 * every three seconds. Spirits share static claim and unreachable maps keyed by target ZDOID, use
 * Next to choose a job and StillNeeded to recheck it on arrival. UpkeepSelection keeps one active
 * picker at a time: Use or Begin creates it, Target sends one link or unlink request at a time,
 * and Feedback matches the reply. LateUpdate highlights eligible chests each frame and cancels the
 * picker when its conditions lapse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Upkeep
{
    // The work one shrine can see. A raining wall is left alone even though it's hurt, and a
    // wall with something hostile near it waits until the area is clear.
    internal static class UpkeepScan
    {
        // Mend from here.
        internal const float RepairAt = 0.75f;
        /// <summary>
        /// A piece at or below a quarter health counts as breached, and Next serves it before
        /// anything else.
        /// </summary>
        internal const float BrokenAt = 0.25f;
        // Valheim's wet cutoff: rain wears a piece down to the half-health floor.
        internal const float RainFloor = 0.495f;
        // Start the run before something reaches the work, so the first swing isn't a surprise.
        internal const float EnemyReach = 20f;
        /// <summary>
        /// Wanted returns 0 while fuel is above half of max. With max 10 and fuel 4, it returns
        /// FloorToInt(6.001) = 6. With fuel 5.1 it returns 0. The added 0.001 keeps a difference
        /// like 5.9999 from flooring to 5.
        /// </summary>
        internal const float FullAt = 0.5f;
        /// <summary>
        /// Of reuses a cached Area younger than this.
        /// </summary>
        internal const float ScanSeconds = 3f;

        // How long one spirit's claim on a job keeps the others away from it.
        internal const float ClaimSeconds = 60f;
        // How long a job nobody could reach is left alone.
        internal const float UnreachableSeconds = 300f;

        /// <summary>
        /// Cached scans keyed by shrine ZDO uid, so each shrine has its own Area.
        /// </summary>
        private static readonly Dictionary<ZDOID, Area> areas = new Dictionary<ZDOID, Area>();
        /// <summary>
        /// Maps each target to the claiming worker and the unscaled time the claim runs out.
        /// </summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<Guid, float>> claims =
            new Dictionary<ZDOID, KeyValuePair<Guid, float>>();
        /// <summary>
        /// Maps each target to the unscaled time until which it is skipped.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> unreachable = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Scratch lists shared by every Scan call, and cleared at the start of each one.
        /// </summary>
        private static readonly List<Piece> pieces = new List<Piece>();
        private static readonly List<Vector3> enemies = new List<Vector3>();

        /// <summary>
        /// Drops cached areas, claims and unreachable marks. The scratch lists and the Fuels set
        /// are left as they are.
        /// </summary>
        internal static void Forget()
        {
            areas.Clear();
            claims.Clear();
            unreachable.Clear();
        }

        // Health is 0..1. Rain keeps its going-in wear, so it stops a little earlier than this.
        internal static bool Repairs(float health, bool rainWorn) =>
            health <= RepairAt && (!rainWorn || health < RainFloor);

        /// <summary>
        /// True only for stored health strictly between 0 and a positive max, so a full piece, an
        /// empty piece or a zero max all give false. With stored 300 and max 400 it is true.
        /// </summary>
        internal static bool Mendable(float stored, float max) => max > 0f && stored > 0f && stored < max;

        // Template health and persistent health are separate.
        internal static bool Damaged(WearNTear wear, out float health)
        {
            // Set to 1 first, so a caller that ignores a false return still reads an undamaged
            // piece.
            health = 1f;
            var view = wear.m_nview;
            if (!view || !view.IsValid()) return false;
            // Reads persistent health from the ZDO and falls back to the template maximum, so a
            // piece never hit reads as full and Mendable rejects it.
            var stored = view.GetZDO().GetFloat(ZDOVars.s_health, wear.m_health);
            if (!Mendable(stored, wear.m_health)) return false;
            // With stored 300 of 400 this gives 0.75, exactly RepairAt, which still counts as
            // needing repair.
            health = stored / wear.m_health;
            return true;
        }

        // Wash damage, not rain: gone under and back up should clear a wall, not write it off.
        internal static bool Soaked(float health, bool wears, bool underWater, bool shielded) =>
            wears && underWater && !shielded && health >= RainFloor;

        // Top up only once it's down to half.
        internal static int Wanted(float fuel, float max) =>
            max <= 0f || fuel > max * FullAt ? 0 : Mathf.FloorToInt(max - fuel + 0.001f);

        // Alive, not someone's pet, and at war with you. Not players, animals, dvergr, summons or dummies.
        internal static bool Hostile(Character.Faction faction, bool isPlayer, bool tamed, bool dead) =>
            !isPlayer && !tamed && !dead &&
            faction != Character.Faction.Players && faction != Character.Faction.AnimalsVeg &&
            faction != Character.Faction.PlayerSpawned && faction != Character.Faction.TrainingDummy &&
            faction != Character.Faction.Dverger;

        /// <summary>
        /// The same test picks tended fires in Scan and fuel names in Fuels.
        /// </summary>
        internal static bool Tends(bool canRefill, bool infinite, bool hasFuelItem) =>
            canRefill && !infinite && hasFuelItem;

        /// <summary>
        /// Only another worker's unexpired claim blocks, and a worker's own claim never does.
        /// Expired entries stay in the map until they are overwritten, released or forgotten.
        /// </summary>
        internal static bool Claimed(ZDOID target, Guid worker) => claims.TryGetValue(target, out var held) &&
            held.Key != worker && held.Value > Time.unscaledTime;
        /// <summary>
        /// Overwrites any current holder and restarts the 60-second window. ZDOID.None is never
        /// claimed.
        /// </summary>
        internal static void Claim(ZDOID target, Guid worker)
        { if (target != ZDOID.None) claims[target] = new KeyValuePair<Guid, float>(worker, Time.unscaledTime + ClaimSeconds); }
        /// <summary>
        /// Removes the claim only when it is this worker's, so a late release can't drop another
        /// spirit's claim.
        /// </summary>
        internal static void Release(ZDOID target, Guid worker)
        { if (claims.TryGetValue(target, out var held) && held.Key == worker) claims.Remove(target); }

        /// <summary>
        /// Marks the target as skipped for 300 seconds. ZDOID.None is ignored.
        /// </summary>
        internal static void Unreachable(ZDOID target)
        { if (target != ZDOID.None) unreachable[target] = Time.unscaledTime + UnreachableSeconds; }
        /// <summary>
        /// Expired marks are pruned lazily, only when asked about.
        /// </summary>
        internal static bool CantReach(ZDOID target)
        {
            if (!unreachable.TryGetValue(target, out var until)) return false;
            if (until > Time.unscaledTime) return true;
            unreachable.Remove(target);
            return false;
        }

        /// <summary>
        /// One job. Fire chooses refuel or repair: Health is set only for repairs, and Wanted, Out
        /// and Fuel only for fires.
        /// </summary>
        internal sealed class Need
        {
            internal bool Fire;
            internal ZDOID Target;   // the thing it works on
            /// <summary>
            /// The live object that StillNeeded rechecks when the work runs.
            /// </summary>
            internal GameObject Thing;
            internal Vector3 At;
            internal float Health;
            internal int Wanted;
            /// <summary>
            /// True when fuel was at or below zero at scan time. Next puts these fires just after
            /// breached walls.
            /// </summary>
            internal bool Out;
            internal string Fuel = "";
            internal string Name = "";
        }

        /// <summary>
        /// Result of one Scan. At is the scan time used for cache age.
        /// </summary>
        internal sealed class Area
        {
            internal readonly List<Need> Repairs = new List<Need>();
            internal readonly List<Need> Fires = new List<Need>();
            internal float At;
            /// <summary>
            /// Counts damaged pieces skipped because they sit at the rain floor.
            /// </summary>
            internal int Rained;
            /// <summary>
            /// Counts damaged pieces skipped because something hostile is near.
            /// </summary>
            internal int Threatened;
        }

        // Still true when the work runs, not when it was scanned. Another spirit may have mended
        // or fed it in the meantime, and walking back to repair a finished wall is wasted effort.
        internal static bool StillNeeded(Need need)
        {
            // Repairs recheck live ZDO health against RepairAt but not rain or enemies. Fires
            // recheck Wanted against current fuel.
            if (!need.Fire)
            {
                var wear = need.Thing.GetComponent<WearNTear>();
                return wear && Damaged(wear, out var now) && now <= RepairAt;
            }
            var fire = need.Thing.GetComponent<Fireplace>();
            var view = fire ? fire.m_nview : null;
            return view && view.IsValid() &&
                   Wanted(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f), fire.m_maxFuel) > 0;
        }

        private static float nextBlockedReport;
        /// <summary>
        /// Throttled by one static timestamp across all shrines, so a second shrine's report within
        /// the minute is dropped.
        /// </summary>
        internal static void ReportBlocked(ZDO post, Area area)
        {
            if (Time.unscaledTime < nextBlockedReport) return;
            // At most once a minute.
            nextBlockedReport = Time.unscaledTime + ClaimSeconds;
            // Counts only jobs currently marked unreachable, and names the first three with
            // positions to one decimal.
            var blocked = area.Repairs.Concat(area.Fires).Where(n => CantReach(n.Target)).ToList();
            var names = blocked.Take(3).Select(n => n.Name + " (" + n.At.x.ToString("F1") + ", " +
                n.At.y.ToString("F1") + ", " + n.At.z.ToString("F1") + ")");
            Jotunn.Logger.LogInfo("Fenvelor upkeep: shrine at " + post.GetPosition().ToString("F1") +
                " can't reach " + blocked.Count + " of " + (area.Repairs.Count + area.Fires.Count) +
                " jobs, such as " + string.Join(", ", names));
        }

        /// <summary>
        /// A null post gets a fresh empty Area that is never cached.
        /// </summary>
        internal static Area Of(ZDO post)
        {
            if (post == null) return new Area();
            // Hit only when the cached scan is less than three seconds old.
            if (areas.TryGetValue(post.m_uid, out var cached) && Time.unscaledTime - cached.At < ScanSeconds)
                return cached;
            // Enough to hold every shrine a server has run, and cheap to rebuild when not.
            if (areas.Count >= 64) areas.Clear();
            // Stores the new scan and returns it in one step.
            return areas[post.m_uid] = Scan(post);
        }

        /// <summary>
        /// First gathers hostiles near the shrine, then walks player-placed pieces inside the
        /// radius that the creator has ward access to. Fires needing fuel become fire jobs, and
        /// damaged pieces pass rain, wash and enemy filters before becoming repair jobs.
        /// </summary>
        private static Area Scan(ZDO post)
        {
            var area = new Area { At = Time.unscaledTime };
            var center = post.GetPosition();
            var radius = UpkeepPost.Radius(post);
            // The creator's id is checked against wards for each piece, further down.
            var creator = post.GetLong(ZDOVars.s_creator, 0L);

            // Keeps hostiles within radius plus 20 of the center, so one just outside the area can
            // still hold off edge pieces. With radius 30, that is within 50.
            enemies.Clear();
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!ch || !Hostile(ch.GetFaction(), ch.IsPlayer(), ch.IsTamed(), ch.IsDead())) continue;
                if ((ch.transform.position - center).sqrMagnitude <= (radius + EnemyReach) * (radius + EnemyReach))
                    enemies.Add(ch.transform.position);
            }

            pieces.Clear();
            // The search is padded by 60 units. The Inside check on the next line does the real
            // cut to the radius.
            Piece.GetAllPiecesInRadius(center, radius + ClaimSeconds, pieces);
            var raining = EnvMan.IsWet();

            foreach (var piece in pieces)
            {
                if (!piece || !piece.IsPlacedByPlayer() || !UpkeepPost.Inside(center, piece.transform.position, radius)) continue;
                var view = piece.m_nview;
                if (!view || !view.IsValid() || view.m_ghost) continue;
                var at = piece.transform.position;
                var wear = piece.GetComponent<WearNTear>();
                var fire = piece.GetComponent<Fireplace>();
                // A piece with both components can yield both a fire job and a repair job.
                if (!wear && !fire) continue;
                if (!FarmSettingsNetwork.HasAccess(at, creator)) continue;

                // Adds a fire job when Wanted is above zero, recording the whole-unit amount and
                // whether it was already out.
                if (fire && Tends(fire.m_canRefill, fire.m_infiniteFuel, fire.m_fuelItem))
                {
                    var fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                    var have = Wanted(fuel, fire.m_maxFuel);
                    if (have > 0)
                        area.Fires.Add(new Need
                        {
                            Fire = true, Target = view.GetZDO().m_uid, Thing = fire.gameObject, At = at,
                            Fuel = fire.m_fuelItem.gameObject.name, Name = PieceName(piece),
                            Wanted = have, Out = fuel <= 0f
                        });
                }

                // Order matters: above RepairAt skip, washed out skip, at the rain floor count
                // Rained, enemy within 20 count Threatened, otherwise add.
                if (wear && Damaged(wear, out var health))
                {
                    if (health > RepairAt) continue;
                    // Washing out keeps WearNTear going while it's wet and under water; rain doesn't.
                    if (Soaked(health, wear.m_noRoofWear, wear.IsUnderWater(), ShieldGenerator.IsInsideShield(at))) continue;
                    // Raining, roofless, unshielded, health 0.6: rainWorn is true and Repairs
                    // fails because 0.6 is not below 0.495, so Rained grows. At 0.4 it would be
                    // repaired.
                    var rainWorn = raining && health >= RainFloor && wear.m_noRoofWear && !wear.HaveRoof() &&
                                   !ShieldGenerator.IsInsideShield(at);
                    // At the rain floor there's nothing to do.
                    if (!Repairs(health, rainWorn)) { area.Rained++; continue; }
                    // Something hostile near the piece holds the work off.
                    if (enemies.Any(e => (e - at).sqrMagnitude <= EnemyReach * EnemyReach)) { area.Threatened++; continue; }
                    // Health is kept so Next can order breaches from lowest up.
                    area.Repairs.Add(new Need
                    {
                        Target = view.GetZDO().m_uid, Thing = wear.gameObject, At = at, Health = health,
                        Name = PieceName(piece)
                    });
                }
            }
            return area;
        }

        /// <summary>
        /// Built once from all network prefabs. Before ZNetScene exists it returns an uncached
        /// empty set, so a later call retries. After that it is never rebuilt.
        /// </summary>
        internal static HashSet<string> Fuels
        {
            get
            {
                if (fuels != null || !ZNetScene.instance) return fuels ?? new HashSet<string>();
                fuels = new HashSet<string>();
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    var fire = prefab ? prefab.GetComponent<Fireplace>() : null;
                    if (fire && Tends(fire.m_canRefill, fire.m_infiniteFuel, fire.m_fuelItem))
                        fuels.Add(fire.m_fuelItem.gameObject.name);
                }
                return fuels;
            }
        }
        private static HashSet<string> fuels;

        /// <summary>
        /// Localized and lowercased, "piece" when the piece or localization is missing, and cut to
        /// 48 characters.
        /// </summary>
        internal static string PieceName(Piece piece)
        {
            var name = piece && Localization.instance != null ? Localization.instance.Localize(piece.m_name).ToLowerInvariant() : "piece";
            return name.Length > 48 ? name.Substring(0, 48) : name;
        }

        /// <summary>
        /// Falls back to the prefab name when the item, its ItemDrop or localization is missing.
        /// </summary>
        internal static string FuelName(string prefab)
        {
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = item ? item.GetComponent<ItemDrop>() : null;
            return drop && Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
        }

        // Fixing under fire is two deaths trying, so the walker is refused outright.
        internal static bool EnemyNear(Vector3 point)
        {
            // Checks every character live against the point, rather than Scan's cached enemy list.
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch && Hostile(ch.GetFaction(), ch.IsPlayer(), ch.IsTamed(), ch.IsDead()) &&
                    (ch.transform.position - point).sqrMagnitude <= EnemyReach * EnemyReach) return true;
            }
            return false;
        }

        // A breached wall comes first, then a cold fire. Everything else goes by distance.
        internal static Need Next(IEnumerable<Need> repairs, IEnumerable<Need> fires, Vector3 from) =>
            repairs.Where(n => n.Health <= BrokenAt).OrderBy(n => n.Health).ThenBy(n => (n.At - from).sqrMagnitude)
                       .FirstOrDefault() ??
            fires.Where(n => n.Out).OrderBy(n => (n.At - from).sqrMagnitude).FirstOrDefault() ??
            repairs.Concat(fires).OrderBy(n => (n.At - from).sqrMagnitude).FirstOrDefault();
    }

    // Picking the shrine's fuel chests with the command wand.
    internal sealed class UpkeepSelection : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The single picker. Begin cancels any earlier one before creating a new one.
        /// </summary>
        private static UpkeepSelection active;
        internal static bool Active => active;
        /// <summary>
        /// Looked up by id on each access, so it becomes null once the shrine's ZDO is gone.
        /// </summary>
        private ZDO Post => ZDOMan.instance?.GetZDO(postId);
        private ZDOID postId;

        /// <summary>
        /// Null while no picker is active.
        /// </summary>
        internal static UpkeepPost SelectedPost =>
            active ? FarmRecoveryRecord.Instance<UpkeepPost>(active.Post) : null;
        /// <summary>
        /// Returned only while the spirit and its network view are still valid.
        /// </summary>
        internal static UpkeepSpirit SelectedSpirit =>
            active && active.spirit && active.spirit.View && active.spirit.View.IsValid() ? active.spirit : null;

        /// <summary>
        /// Returns false only when this isn't the local player's wand, leaving the use to others.
        /// Otherwise it always consumes it and equips the wand.
        /// </summary>
        internal static bool Use(ZDO post, UpkeepSpirit spirit, Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || !FarmCommandWand.IsWand(item)) return false;
            if (!user.IsItemEquiped(item)) user.EquipItem(item, true);
            if (post == null || !post.IsValid())
            {
                UpkeepNetwork.Say("This Hallmender's shrine is not loaded here. Walk nearer to it.");
                return true;
            }
            // Clicking the shrine again stops. This also clears a picking that swapping weapons let steal the frame.
            if (active && active.postId == post.m_uid && active.spirit == spirit && active.index < 0)
            {
                Cancel();
                UpkeepNetwork.Say("Selection cancelled. A chest you already clicked may still finish linking.");
                return true;
            }
            // Any click other than a repeat on the same shrine and spirit in fuel mode starts a
            // fresh fuel-chest pick, replacing the current one.
            Begin(post, -1, spirit);
            return true;
        }

        private UpkeepSpirit spirit;
        private int index;   // -1 = the fuel chests, 0+ = that input slot
        internal static readonly Color Color = UpkeepRegistration.Tint;
        /// <summary>
        /// until is a 120-second deadline renewed on each pick. next is when LateUpdate rescans the
        /// scene.
        /// </summary>
        private float until, next;

        /// <summary>
        /// Cancels every other selection mode and any current picker first, so only one picker
        /// runs. It then creates the object that owns the materials and ring, which OnDestroy
        /// frees.
        /// </summary>
        internal static void Begin(ZDO post, int index, UpkeepSpirit spirit = null)
        {
            global::Fenvelor.Serpents.SerpentSelection.Cancel();
            global::Fenvelor.Serpents.SerpentMap.ClearSelection();
            global::Fenvelor.General.GeneralSelection.Cancel();
            global::Fenvelor.Hauling.HaulerSelection.Cancel();
            global::Fenvelor.Mining.MiningSelection.Cancel();
            global::Fenvelor.Fishing.FishingSelection.Cancel();
            global::Fenvelor.Foraging.ForageSelection.Cancel();
            global::Fenvelor.Guarding.GuardSelection.Cancel();
            global::Fenvelor.Building.BuilderSelection.Cancel();
            Cancel();
            FarmCommandWand.Clear();
            var player = Player.m_localPlayer;
            if (post == null || !post.IsValid() || !player) return;
            var wand = player.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand);
            // Without a wand it opens the shrine panel instead of picking.
            if (wand == null) { UpkeepNetwork.Say("You need a command wand in your inventory to choose chests."); var panel = FarmRecoveryRecord.Instance<UpkeepPost>(post); if (panel) UpkeepPanel.OpenPost(panel); return; }
            if (!FarmSettingsNetwork.HasAccess(post.GetPosition(), player.GetPlayerID()))
            { UpkeepNetwork.Say("A ward you can't use protects this Hallmender shrine."); return; }
            // Needed because LateUpdate cancels as soon as the right hand isn't holding a wand.
            player.EquipItem(wand);
            WandBuildMode.Exit();
            var go = new GameObject("Fenvelor upkeep chest selection");
            active = go.AddComponent<UpkeepSelection>();
            active.postId = post.m_uid;
            active.spirit = spirit;
            active.index = index;
            active.until = Time.unscaledTime + 120f;
            active.mask = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"));
            active.outline = new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader"));
            active.outline.SetColor("_Color", new Color(Color.r, Color.g, Color.b, 0.9f));
            active.lineMaterial = new Material(Shader.Find("Sprites/Default"));
            active.ring = new BoundaryRing(go.transform, active.lineMaterial, "Upkeep radius boundary",
                new Color(Color.r, Color.g, Color.b, 0.9f));
            active.ring.Draw(post.GetPosition(), UpkeepPost.Radius(post), false);
            active.Prompt();
        }

        private Material mask, outline, lineMaterial;
        private Camera camera;
        private CommandBuffer buffer;
        private readonly List<Renderer> renderers = new List<Renderer>();
        private BoundaryRing ring;
        private Guid submitting;
        /// <summary>
        /// Send time of the pending request, used for the 12-second timeout.
        /// </summary>
        private float sentAt;

        /// <summary>
        /// 0 when the shrine has no output state.
        /// </summary>
        private int Count => UpkeepOutputs.Of(Post)?.Chests.Count ?? 0;

        private void Prompt()
        {
            if (index >= 0)
            {
                UpkeepNetwork.Say("Now click the chest for slot " + (index + 1) + " with the wand. Press Escape to cancel.");
                return;
            }
            UpkeepNetwork.Say((spirit ? spirit.Label : "Hallmender shrine") + " selected. Click up to " +
                6 + " chests inside the work area for the fuel (" + Count +
                " linked). Click a linked chest again to unlink it. Press Escape when you're done.");
        }

        /// <summary>
        /// Forwards to Target with the chest's object, or null.
        /// </summary>
        internal static bool Chest(Container chest) => Target(chest ? chest.gameObject : null);

        /// <summary>
        /// Returns false only when no picker is active. Every other click is consumed, even when it
        /// is refused.
        /// </summary>
        internal static bool Target(GameObject target)
        {
            if (!active) return false;
            var root = Fenvelor.General.GeneralStations.Root(target);
            var chest = root ? root.GetComponent<Container>() : null;
            var post = active.Post;
            if (post == null) { Cancel(); return true; }
            var view = root ? root.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !FarmStorage.Eligible(chest))
            { UpkeepNetwork.Say("Pick a chest you built, inside the work area."); return true; }
            // Only one request may be pending at a time.
            if (active.submitting != Guid.Empty)
            { UpkeepNetwork.Say("Still linking the last chest. Wait a moment."); return true; }
            var state = UpkeepOutputs.Of(post);
            // The chest's position in the linked list by stored identity, or -1 when it is
            // unlinked or has no identity.
            var already = state != null && FarmStorage.Identity(view.GetZDO(), "fenvelor.storage.identity.v1", out var id)
                ? state.Chests.FindIndex(l => l.Chest == id) : -1;
            // The slot's own chest is a no-op, not an unlink.
            if (already >= 0 && already == active.index)
            { UpkeepNetwork.Say("That chest is already slot " + (already + 1) + "."); return true; }
            // Carries the settings revision read at the moment of the click.
            var command = new UpkeepNetwork.Command { Subject = active.postId, Revision = UpkeepPost.SettingsRevision(post) };
            // A linked chest is unlinked on a plain pick, in either mode.
            if (already >= 0 && active.index < 0)
            {
                command.Action = UpkeepNetwork.Action.Remove;
                command.Index = already;
            }
            else
            {
                // Also covers slot mode picking a chest linked at another slot, which is linked to
                // this slot.
                if (!UpkeepPost.Inside(post.GetPosition(), root.transform.position, UpkeepPost.Radius(post)))
                { UpkeepNetwork.Say("Pick a chest you built, inside the work area."); return true; }
                command.Action = UpkeepNetwork.Action.Link;
                command.Target = view.GetZDO().m_uid;
                command.Index = active.index;
            }
            // The request id lets Feedback match the reply. The deadline is renewed so the picker
            // outlives the wait.
            active.submitting = command.Request = Guid.NewGuid();
            active.sentAt = Time.unscaledTime;
            active.until = Time.unscaledTime + 120f;
            // A failed send ends the picker.
            if (!UpkeepNetwork.Instance || !UpkeepNetwork.Instance.Request(command))
            {
                UpkeepNetwork.Say("No connection. Click the shrine again with the wand to keep linking.");
                Cancel();
            }
            return true;
        }

        /// <summary>
        /// Ignores replies that don't match the pending id. A match clears the pending id and
        /// forces a rescan on the next frame.
        /// </summary>
        internal static void Feedback(UpkeepNetwork.Command c)
        {
            if (!active || active.submitting != c.Request) return;
            active.submitting = Guid.Empty;
            active.next = 0f;
            // Set only for a Link reply whose Data is exactly one byte equal to 1.
            var full = c.Action == UpkeepNetwork.Action.Link && c.Data.Length == 1 && c.Data[0] == 1;
            // A fuel chest keeps feeding slots, so only an input slot's answer ends a pick.
            if (full && active.index >= 0) { Cancel(); return; }
            // In fuel mode, picking ends once six chests are linked.
            if (full && active.Count >= 6) Cancel();
        }

        /// <summary>
        /// Cancels on a lost shrine or player, a wand no longer in hand, the 120-second deadline or
        /// Escape. It rescans the chests once a second and draws their highlight every frame.
        /// </summary>
        private void LateUpdate()
        {
            var player = Player.m_localPlayer;
            var post = Post;
            if (post == null || !post.IsValid() || !player || player.IsDead() ||
                !FarmCommandWand.IsWand(player.GetRightItem()) || Time.unscaledTime > until || Input.GetKeyDown(KeyCode.Escape))
            { Cancel(); return; }
            // No reply within 12 seconds ends the picker.
            if (submitting != Guid.Empty && Time.unscaledTime - sentAt >= 12f)
            {
                UpkeepNetwork.Say("No reply about the last chest. Open the shrine to see which chests were linked.");
                Cancel();
                return;
            }
            // The command buffer follows the current scene camera, reattached whenever the camera
            // changes.
            var scene = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            if (camera != scene)
            {
                Detach();
                camera = scene;
                if (camera)
                {
                    buffer = new CommandBuffer { name = "Upkeep chest silhouettes" };
                    camera.AddCommandBuffer(CameraEvent.AfterEverything, buffer);
                }
            }
            var radius = UpkeepPost.Radius(post);
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 1f;
                ring.Draw(post.GetPosition(), radius, false);
                renderers.Clear();
                var state = UpkeepOutputs.Of(post);
                // A full bank only needs telling which ones to unlink, so skip the scene then.
                if (state != null && (index >= 0 || state.Chests.Count < 6) &&
                    FarmCensus.Collect(player.transform.position, 40f, out var chests) == FarmCensus.State.Ready)
                    foreach (var prefab in chests)
                    {
                        // Caps the highlight at 256 renderers and keeps only chests inside the
                        // radius.
                        if (renderers.Count >= 256 || prefab == null || !UpkeepPost.Inside(post.GetPosition(), prefab.GetPosition(), radius)) continue;
                        var target = FarmRecoveryRecord.Instance<ZNetView>(prefab);
                        if (!target) continue;
                        var chest = target.GetComponent<Container>();
                        if (!FarmStorage.Eligible(chest) || !chest.CheckAccess(player.GetPlayerID()) ||
                            !FarmSettingsNetwork.HasAccess(target.transform.position, player.GetPlayerID())) continue;
                        // In fuel mode, index -1 excludes every linked chest from the highlight.
                        // In slot mode, only chests linked at other slots are excluded, so the
                        // slot's own chest still shows.
                        if (!FarmStorage.Identity(prefab, "fenvelor.storage.identity.v1", out var id) ||
                            !state.Chests.Where((_, i) => i != index).Any(l => l.Chest == id))
                            renderers.AddRange(target.GetComponentsInChildren<MeshRenderer>());
                    }
            }
            // Resized every frame, though redrawn only on rescans.
            ring.Resize(post.GetPosition(), radius);
            if (buffer != null) FarmStorageHighlight.Draw(buffer, renderers, mask, outline);
        }

        /// <summary>
        /// Removes and releases the buffer, so a new camera starts clean.
        /// </summary>
        private void Detach()
        {
            if (camera && buffer != null) camera.RemoveCommandBuffer(CameraEvent.AfterEverything, buffer);
            buffer?.Release();
            buffer = null;
            camera = null;
        }

        /// <summary>
        /// Clears active before Destroy, so checks later in the same frame already see no picker.
        /// </summary>
        internal static void Cancel()
        {
            if (active) { var one = active; active = null; Destroy(one.gameObject); }
        }

        private void OnDestroy()
        {
            Detach();
            if (mask) Destroy(mask);
            if (outline) Destroy(outline);
            if (lineMaterial) Destroy(lineMaterial);
            // Only clears active when it still points here, so a newer picker is kept.
            if (active == this) active = null;
        }
    }
}
