/*
 * Runs a one-shot probe on a server, driven by an environment variable. Update waits until the
 * network, zone system, scene, ZDO manager and the mod's serpent and dungeon-hold singletons all
 * exist, then advances a Stage machine one step per frame. A coordinate request picks the Sunken
 * crypt nearest that point, preferring placed ones, and holds its zone loaded. It then checks the
 * rooms, the floor, a standing draugr, navmesh paths, a spawner, a body pile and two timed fights
 * against a Hearthguard spirit. The request "clear" instead builds shrine and spirit ZDOs beside
 * the crypt and reports on it every 5 s. Frame times collect in a shared list that Report and
 * Watch summarise and empty, and any exception or timeout ends the run through Fail and Finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Fenvelor.Away;
using Fenvelor.Farming;
using Fenvelor.Guarding;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    // Proof tool: run a dedicated server with
    //   FENVELOR_DUNGEON_PROBE=200,-1800
    // and the mod walks the two things that decide whether a crypt is usable —
    // whether the Orebringer can walk it, and whether the Hearthguard can beat
    // what is in it — printing what it finds. With =clear it instead sets up a
    // pair of shrines on a crypt and watches whether it is cleared.
    //
    // Walking is measured through Pathfinding the way the creatures use it;
    // where no full path comes, it reports what the navmesh tiles held.
    internal sealed class DungeonProbe : MonoBehaviour
    {
        /// <summary>
        /// The value is either "x,z" in invariant culture, giving the point to search from, or the
        /// word "clear". Any other non-empty value is searched from the world origin, and an empty
        /// or missing variable disables the component in Awake.
        /// </summary>
        internal const string Variable = "FENVELOR_DUNGEON_PROBE";
        private const string Prefix = "Fenvelor dungeon probe: ";

        /// <summary>
        /// Order matters: Finish compares stages with &gt;=, so Setup and Watch count as past
        /// Rooms.
        /// </summary>
        private enum Stage
        {
            Waiting, // let the world come up and settle
            Pick,    // find the crypt to test
            Generate,
            Load,
            Rooms,
            Floor,
            Stand,
            Path,
            Spawner,
            Pile,
            Fight,
            Setup,   // throw up shrines and a Hearthguard spirit on a crypt, to watch
            Watch,   // ...and leave them there: the body, the doors, whether it clears
            Done,
        }

        /// <summary>
        /// Only Next and Finish change this, and Done stops Update for good.
        /// </summary>
        private Stage stage;
        private string request;
        /// <summary>
        /// Unscaled time of the last Next. InStage measures from it, so every stage's timeouts
        /// restart at each transition.
        /// </summary>
        private float stageAt;
        /// <summary>
        /// When Every may fire again. Next sets it to zero, so the first Every call in a new stage
        /// always returns true.
        /// </summary>
        private float nextLog;
        /// <summary>
        /// Frame durations in milliseconds, added on each Update once the world is up. Report,
        /// StartFight, the second fight, Setup and each Watch pass empty it.
        /// </summary>
        private readonly List<float> frames = new List<float>();
        /// <summary>
        /// Reused buffer for FindSectorObjects results; Present and Watch clear it before each use.
        /// </summary>
        private readonly List<ZDO> scratch = new List<ZDO>();
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// -1 means the world is not, or no longer, fully up. Update resets it whenever a required
        /// instance is missing, which restarts the 20 s wait while still Waiting.
        /// </summary>
        private float worldAt = -1f;

        private Vector2s zone;
        private Vector3 site;
        /// <summary>
        /// Set on entering Load. From then on Step calls DungeonHold.Hold on the zone every frame
        /// until Done.
        /// </summary>
        private bool holding;
        /// <summary>
        /// Filled by an assignment inside Rooms' readiness check. Floor, Path and Setup-free runs
        /// read it, so they rely on Rooms having passed.
        /// </summary>
        private MiningDungeon.Gateway gateway;
        private Location location;

        /// <summary>
        /// The creature on the crypt floor: the Draugr placed by Floor, replaced in StartFight if
        /// gone, and later the Draugr_Elite of the second fight.
        /// </summary>
        private Character draugr;
        private Character fighter;
        /// <summary>
        /// Count of the foe's attack starts, taken from rising edges of InAttack in Fight.
        /// </summary>
        private int swings;
        private bool wasAttacking;
        /// <summary>
        /// Makes the 10 s Elite report and the animator change happen only once per run.
        /// </summary>
        private bool culled;
        /// <summary>
        /// Bumped by the Harmony prefix on Humanoid.OnAttackTrigger for every non-player humanoid,
        /// not only the foe. It is static because the prefix is static, and it is reset after the
        /// 10 s Elite report.
        /// </summary>
        internal static int triggers;
        private static Harmony patches;

        /// <summary>
        /// Harmony prefix: __instance is bound to the patched Humanoid, and a void prefix lets the
        /// original method run unchanged.
        /// </summary>
        private static void Triggered(Humanoid __instance)
        {
            if (__instance && !(__instance is Player)) triggers++;
        }
        /// <summary>
        /// Name of the prefab being fought. Switching it to Draugr_Elite for the second bout also
        /// changes the strike timing and which log lines apply.
        /// </summary>
        private string foe = "Draugr";

        private void Awake()
        {
            // Read once. With no value the component is disabled, so Update never runs and no
            // patch is applied.
            request = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(request)) { enabled = false; return; }
            patches = new Harmony("com.calnotro.fenvelor.dungeonprobe");
            patches.Patch(AccessTools.Method(typeof(Humanoid), "OnAttackTrigger"),
                prefix: new HarmonyMethod(typeof(DungeonProbe), nameof(Triggered)));
        }
        /// <summary>
        /// The null-conditional covers a probe that was disabled in Awake before any patch was
        /// made.
        /// </summary>
        private void OnDestroy() => patches?.UnpatchSelf();

        private static void Log(string text) => Jotunn.Logger.LogInfo(Prefix + text);

        private void Next(Stage next)
        {
            stage = next;
            stageAt = Time.unscaledTime;
            nextLog = 0;
            Log("stage " + next);
        }

        /// <summary>
        /// Rate limiter shared by all stages, returning true at most once per interval. Called
        /// every frame with 5f, it is true at stage entry, then at about 5 s, 10 s and so on.
        /// </summary>
        private bool Every(float seconds)
        {
            if (Time.unscaledTime < nextLog) return false;
            nextLog = Time.unscaledTime + seconds;
            return true;
        }

        private float InStage => Time.unscaledTime - stageAt;

        private void Fail(string why)
        {
            // The stage is logged here, before Finish moves it to Done.
            Log("FAILED at " + stage + ": " + why);
            Finish();
        }

        private void Update()
        {
            if (stage == Stage.Done) return;
            var net = ZNet.instance;
            // All of these must exist on a server before any step runs. On a client, or while the
            // world is coming up or down, the probe simply idles.
            if (!net || !net.IsServer() || !ZoneSystem.instance || !ZNetScene.instance
                || ZDOMan.instance == null || !SerpentActivity.Instance
                || !DungeonHold.Instance)
            {
                worldAt = -1f;
                return;
            }
            if (worldAt < 0f)
            {
                worldAt = Time.unscaledTime;
                Log("world up, dedicated=" + net.IsDedicated() + ", peers="
                    + net.GetPeers().Count + "; starting in 20 s");
            }
            // Frame times are recorded from the moment the world is up, including the 20 s wait,
            // so the first Report describes the idle server.
            frames.Add(Time.unscaledDeltaTime * 1000f);

            // A throw from any stage ends the whole probe rather than repeating every frame.
            try { Step(); }
            catch (Exception exception) { Fail(exception.ToString()); }
        }

        private void Step()
        {
            switch (stage)
            {
                case Stage.Waiting:
                    // The 20 s counts from the moment all required instances first appeared
                    // together.
                    if (Time.unscaledTime - worldAt >= 20f) { Report("idle frames before the probe"); Next(Stage.Pick); }
                    break;

                case Stage.Pick:
                    Pick();
                    break;

                case Stage.Generate:
                    if (ZoneSystem.instance.IsZoneLoaded(zone))
                    {
                        Log("zone " + zone.x + "," + zone.y + " loaded after " + InStage.ToString("0.0")
                            + " s, generated=" + ZoneSystem.instance.IsZoneGenerated(zone));
                        // The clear run skips the load, room, floor, path and fight checks and
                        // goes straight to building the shrines.
                        Next(request == "clear" ? Stage.Setup : Stage.Load);
                    }
                    else
                    {
                        // Asked again every frame so the zone keeps being requested until it
                        // loads; 120 s in this stage is the limit.
                        ZoneSystem.instance.PokeLocalZone(zone);
                        if (InStage > 120f) Fail("zone never loaded");
                    }
                    break;

                case Stage.Load:
                    Load();
                    break;

                case Stage.Rooms:
                    Rooms();
                    break;

                case Stage.Floor:
                    Floor();
                    break;

                case Stage.Stand:
                    Stand();
                    break;

                case Stage.Path:
                    Path();
                    break;

                case Stage.Spawner:
                    Spawner();
                    break;

                case Stage.Pile:
                    Pile();
                    break;

                case Stage.Fight:
                    Fight();
                    break;

                case Stage.Setup:
                    Setup();
                    break;

                case Stage.Watch:
                    Watch();
                    break;
            }

            // Hold the crypt loaded for the whole test, not just until we look
            // at it.
            if (holding && stage != Stage.Done) DungeonHold.Instance.Hold(zone);
        }

        private void Pick()
        {
            // Measured from the position they were given, which is nearly always
            // where the player is. The crypt nearest the world origin is not the
            // one anyone walks to, and a test that uses it says nothing about the
            // gate or the streaming their players meet.
            var here = Vector2.zero;
            // A request such as "200,-1800" gives here = (200, -1800). Anything else, including
            // "clear", leaves the search centred on the origin. Parsing uses invariant culture, so
            // the decimal separator is a point.
            string[] given = request.Split(',');
            if (request != "clear" && given.Length == 2
                && float.TryParse(given[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float hereX)
                && float.TryParse(given[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float hereZ))
            {
                here = new Vector2(hereX, hereZ);
            }

            int crypts = 0, placed = 0;
            bool found = false;
            bool chosenPlaced = false;
            float chosenDistance = float.MaxValue;
            // Only location instances whose prefab name starts with SunkenCrypt count. The crypts
            // and placed totals include all of them and are used only for the log.
            foreach (var instance in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (instance.m_location == null
                    || instance.m_location.m_prefabName == null
                    || !instance.m_location.m_prefabName.StartsWith("SunkenCrypt", StringComparison.Ordinal))
                {
                    continue;
                }
                crypts++;
                if (instance.m_placed) placed++;
                // Worked case: an unplaced crypt at 100 m is chosen first, then a placed one at
                // 900 m replaces it. A later unplaced one at 50 m does not, because && binds
                // tighter than || and only crypts with the same placed flag compete on distance.
                float distance = Vector2.Distance(here, new Vector2(instance.m_position.x, instance.m_position.z));
                // Prefer one already placed, then the nearest.
                if (!found
                    || (instance.m_placed && !chosenPlaced)
                    || instance.m_placed == chosenPlaced && distance < chosenDistance)
                {
                    found = true;
                    chosenDistance = distance;
                    chosenPlaced = instance.m_placed;
                    site = instance.m_position;
                }
            }

            if (!found)
            {
                Fail("no Sunken crypt in this world");
                return;
            }
            // The zone of the chosen position is what every later stage loads, holds and filters
            // objects by.
            zone = ZoneSystem.GetZone(site);
            Log("crypts in world " + crypts + ", placed " + placed + "; chose "
                + site.ToString("0") + " (zone " + zone.x + "," + zone.y + ", placed="
                + chosenPlaced + ", zone generated=" + ZoneSystem.instance.IsZoneGenerated(zone)
                + ", " + chosenDistance.ToString("0") + " m from " + here + ")");
            Next(Stage.Generate);
        }

        private void Load()
        {
            // First call only: start the load clock and log the crypt's state before anything is
            // held.
            if (!holding)
            {
                holding = true;
                clock.Restart();
                Log("before load: " + Describe(MiningDungeon.Inspect(zone)));
            }
            // Hold is called here every frame, and by Step as well; the stage advances on the
            // first frame it returns true.
            if (DungeonHold.Instance.Hold(zone))
            {
                Log("dungeon held and loaded after "
                    + clock.Elapsed.TotalSeconds.ToString("0.0") + " s: "
                    + DungeonHold.Instance.Describe(zone) + "; "
                    + Present() + " interior instances present");
                // Any hitch while the interior loads is the clients' hitch.
                Report("frames while loading");
                Next(Stage.Rooms);
            }
            else if (Every(5f))
            {
                Log("loading: " + DungeonHold.Instance.Describe(zone) + "; " + Present()
                    + " interior instances present");
            }
            // Checked even on the frame that advanced, but Next has just reset InStage, so only a
            // stage that really lasted over 300 s fails.
            if (InStage > 300f) Fail("never loaded: " + DungeonHold.Instance.Describe(zone));
        }

        /// <summary>
        /// Returns its argument unchanged; it only fixes the static type at the call sites.
        /// </summary>
        private static T Keep<T>(T thing) where T : Component => thing;

        // True when the prefab is a door that opens with a key.
        private static bool Door(int prefab)
        {
            // False when the hash names no prefab or the prefab has no Door; otherwise true only
            // if the door's m_keyItem is set.
            var obj = ZNetScene.instance.GetPrefab(prefab);
            var door = obj ? obj.GetComponent<Door>() : null;
            return door && door.m_keyItem;
        }

        /// <summary>
        /// Counts ZDOs in the zone's sector that lie inside the dungeon interior and have a scene
        /// instance, which shows how much of the interior has been instantiated.
        /// </summary>
        private int Present()
        {
            int count = 0;
            scratch.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), scratch, null);
            foreach (var z in scratch)
            {
                if (MiningDungeon.Interior(z.GetPosition()) && ZNetScene.instance.HaveInstance(z)) count++;
            }
            return count;
        }

        private void Rooms()
        {
            location = Location.GetZoneLocation(zone);
            // The generator must be both inside the interior and in the chosen zone, so a
            // neighbouring crypt's generator cannot satisfy the check.
            var generator = UnityEngine.Object.FindObjectsOfType<DungeonGenerator>()
                .FirstOrDefault(g => MiningDungeon.Interior(g.transform.position)
                    && ZoneSystem.GetZone(g.transform.position) == zone);
            int rooms = generator ? generator.GetComponentsInChildren<Room>(true).Length : 0;

            // gateway is assigned only when the first three conditions hold, because &&
            // short-circuits. If rooms are present but there is no gateway, the stage keeps
            // waiting.
            if (location && generator && rooms > 0 && (gateway = MiningDungeon.Gateways(location)) != null)
            {
                Log("rooms present after " + InStage.ToString("0.0") + " s: " + rooms + " rooms, generator "
                    + generator.name + ", colliders " + generator.GetComponentsInChildren<Collider>(true).Length
                    + "; gateway outside " + gateway.Outside.ToString("0.0")
                    + " inside " + gateway.Inside.ToString("0.0")
                    + " land " + gateway.LandInside.ToString("0.0"));
                Next(Stage.Floor);
            }
            else if (Every(5f))
            {
                Log("waiting for rooms: location=" + (bool)location + " generator=" + (bool)generator
                    + " rooms=" + rooms + " gateway=" + (location && MiningDungeon.Gateways(location) != null)
                    + " proxies loaded=" + LocationProxies());
            }
            // Same pattern as Load: the timeout is tested after a possible Next, which has just
            // reset InStage.
            if (InStage > 120f) Fail("rooms never appeared");
        }

        /// <summary>
        /// Counts loaded LocationProxy objects in the zone; the result appears only in the waiting
        /// log, to show whether the location itself has streamed in.
        /// </summary>
        private int LocationProxies()
        {
            int count = 0;
            foreach (var proxy in UnityEngine.Object.FindObjectsOfType<LocationProxy>())
            {
                if (ZoneSystem.GetZone(proxy.transform.position) == zone) count++;
            }
            return count;
        }

        /// <summary>
        /// The point found under the inside landing. It is the spawn spot for draugrs, the start of
        /// Path's query and the origin for FarSpawner's ordering.
        /// </summary>
        private Vector3 floor;

        private void Floor()
        {
            // Uses Pathfinding's own layer mask when an instance exists, so the floor found lies
            // on layers the navmesh uses; otherwise a fixed fallback mask is used.
            int mask = Pathfinding.instance ? Pathfinding.instance.m_layers.value : -5;
            // The ray starts 2 m above the landing and reaches 10 m, so it finds a floor up to 8 m
            // below the landing point.
            if (!Physics.Raycast(gateway.LandInside + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 10f, mask))
            {
                Fail("no floor under the inside landing within 10 m (mask " + mask + ")");
                return;
            }
            floor = hit.point;
            Log("floor under the inside landing at y " + hit.point.y.ToString("0.00")
                + " (" + hit.collider.name + ", layer "
                + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")");

            // Spawned 0.3 m above the hit so it drops onto the floor rather than starting inside
            // it.
            var draugr = ZNetScene.instance.GetPrefab("Draugr");
            this.draugr = Keep<Character>(
                UnityEngine.Object.Instantiate(draugr, floor + Vector3.up * 0.3f, Quaternion.identity)
                    .GetComponent<Character>());
            // Baseline for the fall check in Stand.
            standStartY = this.draugr.transform.position.y;
            Log("draugr spawned at " + this.draugr.transform.position.ToString("0.00")
                + ", owner=" + this.draugr.GetComponent<ZNetView>().IsOwner());
            Next(Stage.Stand);
        }

        private float standStartY;

        private void Stand()
        {
            if (!draugr || draugr.IsDead()) { Fail("draugr vanished while standing"); return; }
            // A draugr that drops more than 5 m has fallen through; one still
            // standing after 8 s means the crypt floor holds it.
            float sank = standStartY - draugr.transform.position.y;

            // Tested every frame, so a fall is caught as soon as it passes 5 m. A start at y 30
            // with the body now at y 24.5 gives sank 5.5 and fails.
            if (sank > 5f) { Fail("draugr fell through the floor: y " + draugr.transform.position.y.ToString("0.0")); return; }
            if (InStage < 8f) return;
            Log("after 8 s the draugr stands at y " + draugr.transform.position.y.ToString("0.00")
                + " (dropped " + sank.ToString("0.00") + " m), on ground=" + draugr.IsOnGround()
                + "; interior creatures standing: " + Standing());
            Next(Stage.Path);
        }

        private string Standing()
        {
            // Every character inside this zone's interior, logged with its height and whether it
            // is grounded, for example "1 (Draugr y12.0 ground)".
            var list = Character.GetAllCharacters()
                .Where(c => c && MiningDungeon.Interior(c.transform.position)
                    && ZoneSystem.GetZone(c.transform.position) == zone)
                .ToList();
            return list.Count + " (" + string.Join(", ", list.Select(c =>
            {
                return Utils.GetPrefabName(c.gameObject) + " y" + c.transform.position.y.ToString("0.0")
                    + (c.IsOnGround() ? " ground" : " air");
            })) + ")";
        }

        private void Path()
        {
            if (!Pathfinding.instance)
            {
                Fail("no Pathfinding instance on the server");
                return;
            }

            // Walked from the landing to the farthest spawner inside, or to a
            // point 10 m on when there is none.
            var far = FarSpawner(false);
            // With no interior spawner, the target is 10 m along world +z from the floor point.
            var to = far ? far.transform.position : floor + Vector3.forward * 10f;
            var result = new System.Collections.Generic.List<Vector3>();
            var agent = MiningCryptNavigation.Agent(Pathfinding.instance);
            // The Humanoid query passes no list and is kept only for comparison; the stage's
            // outcome rests on the crypt agent from MiningCryptNavigation.
            bool fallback = Pathfinding.instance.GetPath(floor, to, null, Pathfinding.AgentType.Humanoid, true, true);
            // Retried every frame until this query succeeds or 30 s pass.
            if (Pathfinding.instance.GetPath(floor, to, result, agent, true, true))
            {
                float length = 0f;
                // Length is the sum of the straight legs between corners: corners (0,0,0), (3,0,4)
                // and (3,0,10) give 5 + 6 = 11 m.
                for (int i = 1; i < result.Count; i++) length += Vector3.Distance(result[i - 1], result[i]);
                Log("full path with the crypt agent after " + InStage.ToString("0.0") + " s: " + result.Count
                    + " corners, " + length.ToString("0") + " m, from the landing to "
                    + (far ? "the farthest spawner (" + Utils.GetPrefabName(far.gameObject) + ")" : "a point 10 m on")
                    + " " + Vector3.Distance(floor, to).ToString("0") + " m away; Humanoid agent full path="
                    + fallback.ToString() + "; MiningCrypt.Walk (piles block)="
                    + MiningCrypt.Walk(floor, to, new List<Vector3>(), false, default(ZDOID)).ToString()
                    + " fault " + MiningCrypt.WalkFault);
                Next(Stage.Spawner);
            }
            else
            {
                if (Every(2f)) Log("no full path yet (tiles building=" + Pathfinding.instance.IsBuilding() + ")");
                // After 30 s without a path, the tile state at both ends is logged and the stage
                // moves on anyway, so the later stages still run.
                if (InStage > 30f)
                {
                    Log("FAILED: no full path in 30 s; " + NavReport(floor, agent) + "; to: "
                        + NavReport(to, agent));
                    // The surface end outside the entrance might be the part
                    // that is not built.
                    var onSurface = gateway.Outside + gateway.OutForward * 6f;
                    // Two points 6 m and 20 m out along OutForward from the outside of the gate,
                    // to see whether the surface navmesh there is built at all.
                    var target = gateway.Outside + gateway.OutForward * 20f;
                    Log("surface path outside the entrance (Humanoid): "
                        + Pathfinding.instance.GetPath(onSurface, target, null, Pathfinding.AgentType.Humanoid).ToString()
                        + "; " + NavReport(onSurface, Pathfinding.AgentType.Humanoid));
                    Next(Stage.Spawner);
                }
            }
        }

        // What tile the navmesh has where this body is, for correlating a
        // failed path with what the pipeline actually did.
        private static string NavReport(Vector3 point, Pathfinding.AgentType agent)
        {
            var pf = Pathfinding.instance;
            var settings = pf.GetSettings(agent);
            // What a query with this agent's settings would get — the check Pathfinding.GetPath performs.
            var filter = new UnityEngine.AI.NavMeshQueryFilter
            {
                agentTypeID = settings.m_build.agentTypeID,
                areaMask = settings.m_areaMask,
            };
            // Looks for navmesh within 3 m of the point, using the agent type id and area mask
            // from this agent's settings.
            bool here = UnityEngine.AI.NavMesh.SamplePosition(point, out UnityEngine.AI.NavMeshHit hit, 3f, filter);
            // The tile key comes from Pathfinding itself. A key absent from m_tiles is reported as
            // missing; otherwise the log shows its build and poke times and whether its data and
            // instance exist.
            var tile = pf.GetTile(point, agent);
            string data = pf.m_tiles.TryGetValue(tile, out var built)
                ? "tile " + tile + " built " + built.m_buildTime.ToString("0.0")
                    + " poked " + built.m_pokeTime.ToString("0.0")
                    + " data " + (built.m_data != null) + " instance " + built.m_instance.valid
                : "tile " + tile + " missing";
            return "tiles " + pf.m_tiles.Count + ", " + data + ", sample " + here
                + (here ? " at " + hit.position.ToString("0.0") : "") + ", agentTypeID "
                + settings.m_build.agentTypeID + ", navmesh settings "
                + UnityEngine.AI.NavMesh.GetSettingsCount();
        }

        // The spawner inside the crypt farthest from the floor point,
        // optionally only one nothing has fired yet.
        private CreatureSpawner FarSpawner(bool unfired)
        {
            // Interior spawners in this zone, farthest first by squared distance from floor. With
            // unfired set, only those whose ZDO has no Spawned connection yet are kept. Returns
            // null when none match.
            return UnityEngine.Object.FindObjectsOfType<CreatureSpawner>()
                .Where(s => MiningDungeon.Interior(s.transform.position)
                    && ZoneSystem.GetZone(s.transform.position) == zone
                    && (!unfired || (s.m_nview && s.m_nview.GetZDO() != null
                        && s.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == ZDOID.None)))
                .OrderByDescending(s => (s.transform.position - floor).sqrMagnitude)
                .FirstOrDefault();
        }

        private void Spawner()
        {
            // Only an unfired spawner is used, so its Spawned connection starts empty and can be
            // checked after this one firing.
            var spawner = FarSpawner(true);
            var report = MiningDungeon.Inspect(zone);
            if (!spawner)
            {
                Log("no unfired spawner left inside (" + Describe(report) + "); skipping the spawner test");
                Next(Stage.Pile);
                return;
            }

            var zdo = spawner.m_nview.GetZDO();
            // Spawn is called directly with no player near. The log then shows whether the
            // spawner's ZDO now links to the creature it made.
            var made = Keep<ZNetView>(spawner.Spawn());
            bool spawned = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) != ZDOID.None;
            Log("fired " + Utils.GetPrefabName(spawner.gameObject) + " for no player: made "
                + (made ? Utils.GetPrefabName(made.gameObject) + " at " + made.transform.position.ToString("0.0")
                    : "nothing")
                + ", Spawned connection set=" + spawned
                + (made ? ", matches=" + (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == made.GetZDO().m_uid) : ""));
            Next(Stage.Pile);
        }

        private void Pile()
        {
            // Give the body time to land and touch the floor first.
            if (InStage < 6f) return;

            Log("after the spawner: " + Describe(MiningDungeon.Inspect(zone)));

            // SpawnArea marks a body pile here; the first one found inside the zone's interior is
            // used.
            var pile = UnityEngine.Object.FindObjectsOfType<SpawnArea>()
                .FirstOrDefault(a => MiningDungeon.Interior(a.transform.position)
                    && ZoneSystem.GetZone(a.transform.position) == zone);
            if (!pile)
            {
                Log("no body pile inside this crypt; skipping the pile test");
                StartFight();
                return;
            }

            // The ZNetView may sit on a parent of the SpawnArea, so the search goes upward; the
            // view object's component type names are logged.
            var view = pile.GetComponentInParent<ZNetView>();
            var kinds = view.GetComponents<Component>().Select(c => c.GetType().Name);
            Log("body pile " + Utils.GetPrefabName(view.gameObject) + " components: " + string.Join(", ", kinds));

            // IDestructible is looked for on the view's own object first, then in its children.
            var destructible = view.GetComponent<IDestructible>() ?? view.GetComponentInChildren<IDestructible>();
            if (destructible == null)
            {
                Log("the body pile has no IDestructible");
                StartFight();
                return;
            }
            Log("body pile destructible type " + destructible.GetDestructibleType()
                + ", health " + view.GetZDO().GetFloat(ZDOVars.s_health, -1f));

            Sword();
            // Up to 40 hits, each built from the bronze sword's damage and tool tier and aimed 1 m
            // above the pile. The loop stops early once the view is destroyed, because a destroyed
            // Unity object tests false.
            for (int i = 0; i < 40 && view; i++)
            {
                var data = new HitData
                {
                    m_damage = sword.GetDamage(),
                    m_point = view.transform.position + Vector3.up,
                    m_dir = Vector3.down,
                    m_toolTier = (short)sword.m_shared.m_toolTier,
                };
                destructible.Damage(data);
            }
            // view tests false once destroyed, which selects the second message.
            Log(view && view.IsValid()
                ? "after 40 bronze-sword hits the pile still stands, health " + view.GetZDO().GetFloat(ZDOVars.s_health, -1f)
                : "after 40 bronze-sword hits the pile is destroyed");
            // The fight starts whatever the pile test found, as it does on both skip paths above.
            StartFight();
        }

        private ItemDrop.ItemData sword;

        private void Sword()
        {
            // Built once and cached, so Pile, StartFight and Setup share one bronze sword at
            // quality 1 and stack 1.
            if (sword != null) return;
            var prefab = ObjectDB.instance.GetItemPrefab("SwordBronze");
            sword = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            sword.m_quality = 1;
            sword.m_stack = 1;
            sword.m_dropPrefab = prefab;
        }

        private void StartFight()
        {
            Sword();
            if (!draugr || draugr.IsDead())
            {
                // The draugr that stood in the crypt may since have been killed.
                var replacement = ZNetScene.instance.GetPrefab("Draugr");
                this.draugr = Keep<Character>(
                    UnityEngine.Object.Instantiate(replacement, floor + Vector3.up * 0.3f, Quaternion.identity)
                        .GetComponent<Character>());
            }
            // Fight the Hearthguard's own creature.
            var guard = ZNetScene.instance.GetPrefab("Fenvelor_GuardSpirit");
            // The spirit appears 2 m to the side of the draugr and 1 m up; Fight then pins it at
            // melee distance every frame.
            var spirit = UnityEngine.Object.Instantiate(guard, draugr.transform.position + Vector3.right * 2f + Vector3.up, Quaternion.identity);
            fighter = Keep<Character>(spirit.GetComponent<Character>());
            // Tamed and given a fixed 200 hp, so each bout starts from the same health.
            fighter.SetTamed(true);
            fighter.SetMaxHealth(200f);
            fighter.SetHealth(200f);
            Log("fight: Hearthguard body (" + fighter.GetHealth() + " hp, bronze sword "
                + sword.GetDamage().GetTotalDamage() + " damage a strike) against a draugr ("
                + draugr.GetHealth() + " hp, level " + draugr.GetLevel()
                + "); enemies=" + BaseAI.IsEnemy(draugr, fighter));
            // Emptied so that the fight's frame report covers only the fight.
            frames.Clear();
            Next(Stage.Fight);
        }

        private float nextStrike;
        private int strikes;

        private void Fight()
        {
            // A missing or dead body on either side ends the bout on this frame.
            bool foeDown = !draugr || draugr.IsDead();
            bool bodyDown = !fighter || fighter.IsDead();
            if (foeDown || bodyDown)
            {
                Log("fight over after " + InStage.ToString("0.0") + " s and " + strikes + " strikes: "
                    + (foeDown ? "the " + foe + " died" : "the Hearthguard died")
                    + "; Hearthguard health " + (fighter && !fighter.IsDead() ? fighter.GetHealth().ToString("0") : "0 (fell)")
                    + (draugr && !draugr.IsDead() ? "; " + foe + " health " + draugr.GetHealth().ToString("0") : ""));
                Report("frames during the fight");

                // A second bout runs only when the first foe was the plain Draugr and the spirit
                // survived. Next resets the stage clock, so the 10 s, 25 s and 120 s marks restart
                // for it.
                if (foe == "Draugr" && fighter && !fighter.IsDead())
                {
                    // A Draugr falls quickly; an Elite holds the fight long
                    // enough to measure what it does.
                    foe = "Draugr_Elite";
                    strikes = 0;
                    // The Elite spawns at the floor point, not beside the spirit, and the spirit
                    // is healed back to 200 hp.
                    draugr = UnityEngine.Object.Instantiate(
                        ZNetScene.instance.GetPrefab(foe), floor + Vector3.up * 0.3f, Quaternion.identity)
                        .GetComponent<Character>();
                    fighter.SetHealth(200f);
                    Log("second fight: Hearthguard (" + fighter.GetHealth() + " hp) against a " + foe
                        + " (" + draugr.GetHealth() + " hp)");
                    frames.Clear();
                    Next(Stage.Fight);
                    return;
                }

                Finish();
                return;
            }

            // Keep the body within melee reach of the foe, and its ZDO with it.
            var centre = draugr.GetCenterPoint();
            // The spirit goes on the horizontal line from the foe's centre through its current
            // spot, the foe's radius plus 1.1 m out; a radius of 0.5 puts it 1.6 m away. If both
            // are at one spot, +x is used instead of a zero vector.
            var away = fighter.transform.position - centre;
            away.y = 0;
            if (away.sqrMagnitude < 0.01f) away = Vector3.right;
            var spot = centre + away.normalized * (draugr.GetRadius() + 1.1f);
            var rigidbody = fighter.GetComponent<Rigidbody>();
            // Rigidbody, transform and ZDO are all set together so the physics body, the scene
            // object and the networked position agree.
            rigidbody.position = spot;
            fighter.transform.position = spot;
            fighter.GetComponent<ZNetView>().GetZDO().SetPosition(spot);

            // Strikes are paced by GuardCombat.Interval for the sword, and nextStrike advances
            // only when a strike is actually made.
            if (Time.unscaledTime >= nextStrike)
            {
                // The Draugr is struck from the start; an Elite only after
                // 25 s, so its own attacks can be counted first.
                if (foe == "Draugr" || InStage > 25f)
                {
                    nextStrike = Time.unscaledTime + Fenvelor.Guarding.GuardCombat.Interval(sword);
                    Fenvelor.Guarding.GuardCombat.Strike(fighter, draugr, sword);
                    strikes++;
                }
            }

            // Count the draugr's attacks by the rising edges of InAttack().
            bool attacking = draugr.InAttack();
            // Only the rising edge counts, so an attack that stays InAttack across many frames is
            // one swing.
            if (attacking && !wasAttacking) swings++;
            wasAttacking = attacking;

            // Ten seconds into a fight with the Elite, report what it has done
            // and make its animator always animate.
            if (foe != "Draugr" && !culled && InStage > 10f)
            {
                culled = true;
                var animator = draugr.GetComponentInChildren<Animator>();
                Log("10 s as the prefab is set up: " + swings + " swings, " + triggers
                    + " attack triggers, Hearthguard " + fighter.GetHealth().ToString("0")
                    + " hp; animator culling " + (animator ? animator.cullingMode.ToString() : "none")
                    + ", enabled " + (animator && animator.enabled) + "; now AlwaysAnimate");
                // AlwaysAnimate keeps the animator updating even where it would otherwise be
                // culled. The counters restart so later status lines show the Elite after the
                // change.
                if (animator) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                swings = 0;
                triggers = 0;
            }

            // A status line every 3 s with the foe's health, height, target and sleep and alert
            // state.
            if (Every(3f))
            {
                var ai = draugr.GetBaseAI() as MonsterAI;
                Log("fighting " + InStage.ToString("0") + " s: " + foe + " "
                    + draugr.GetHealth().ToString("0") + " hp at y "
                    + draugr.transform.position.y.ToString("0.0") + ", target "
                    + (ai && ai.m_targetCreature ? Utils.GetPrefabName(ai.m_targetCreature.gameObject) : "none")
                    + ", asleep " + (ai && ai.IsSleeping()) + ", alerted " + (ai && ai.IsAlerted())
                    + ", swings " + swings + ", triggers " + triggers
                    + "; Hearthguard " + fighter.GetHealth().ToString("0") + " hp");
            }
            // A bout still running at 120 s ends the whole probe, not just the bout.
            if (InStage > 120f)
            {
                Log("no death within 120 s; " + foe + " " + draugr.GetHealth().ToString("0") + " hp, Hearthguard "
                    + fighter.GetHealth().ToString("0") + " hp");
                Finish();
            }
        }

        /// <summary>
        /// ZDOs made by Setup and read by Watch: the mining shrine, the guard shrine and the
        /// guard's first slot record.
        /// </summary>
        private ZDO minePost;
        private ZDO guardPost;
        private ZDO guardRecord;
        /// <summary>
        /// watchStart is the time Watch measures from; clearedWatches counts the Watch passes that
        /// found the crypt cleared.
        /// </summary>
        private float watchStart;
        private int clearedWatches;

        // Throw up an Orebringer shrine and a Hearthguard shrine on a crypt,
        // with a spirit already summoned, and leave the spirit there to be
        // watched rather than killed.
        private void Setup()
        {
            var report = MiningDungeon.Inspect(zone);
            // Setup retries every frame until the crypt is located, failing after 30 s.
            if (!report.Located)
            {
                if (InStage > 30f) Fail("crypt not located");
                return;
            }

            // The ground under a surface point, or the water where that is higher.
            Vector3 Ground(Vector3 q)
            {
                // 0.1 m above the higher of terrain height and water level, so a spot over water
                // sits on the surface.
                q.y = Mathf.Max(WorldGenerator.instance.GetHeight(q.x, q.z),
                    ZoneSystem.instance.m_waterLevel) + 0.1f;
                return q;
            }

            // The mining shrine goes 18 m along +x from the crypt anchor; the guard shrine goes 30
            // m along -x and 6 m along +z.
            var mineSpot = Ground(report.Anchor + new Vector3(18f, 0f, 0f));
            var guardSpot = Ground(report.Anchor + new Vector3(-30f, 0f, 6f));

            // The Orebringer shrine — CryptKey in it, which is what makes it a
            // post worked for a crypt rather than found by name.
            int post = StringExtensionMethods.GetStableHashCode("Fenvelor_MiningPost");
            // The ZDO is made directly from the prefab's stable hash, with no scene object, and
            // marked persistent so it is kept with the world.
            minePost = ZDOMan.instance.CreateNewZDO(mineSpot, post);
            minePost.SetPrefab(post);
            minePost.Persistent = true;
            // A fresh id on each run.
            minePost.Set("fenvelor.mining.post.v1", Guid.NewGuid().ToString("N"));
            minePost.Set("fenvelor.post.work.v1", 0L);
            var key = ObjectDB.instance.GetItemPrefab("CryptKey");
            var bit = key.GetComponent<ItemDrop>().m_itemData.Clone();
            bit.m_stack = 1;
            bit.m_dropPrefab = key;
            // One CryptKey item is packed into the post's dungeon key field with FarmCargo.Pack,
            // the same packing used below for the guard's weapon.
            minePost.Set("fenvelor.dungeon.key.v1", FarmCargo.Pack(new[] { bit }));

            // The Hearthguard shrine, and one of its slot records — what the
            // shrine creates when it fills its capacity.
            int cairn = StringExtensionMethods.GetStableHashCode("Fenvelor_GuardPost");
            guardPost = ZDOMan.instance.CreateNewZDO(guardSpot, cairn);
            guardPost.SetPrefab(cairn);
            guardPost.Persistent = true;
            guardPost.Set("fenvelor.guard.post.v1", Guid.NewGuid().ToString("N"));
            guardPost.Set("fenvelor.post.work.v1", 0L);
            Sword();
            guardPost.Set("fenvelor.guard.weapon.v1", FarmCargo.Pack(new[] { sword }));
            // EnsureSlots creates the slot records and the first one is used; a missing record or
            // unreadable state fails the run.
            GuardRecord.EnsureSlots(guardPost);
            guardRecord = GuardRecord.Slots(guardPost).FirstOrDefault();
            var state = GuardRecord.Read(guardRecord);
            if (guardRecord == null || state == null)
            {
                Fail("no slot record made");
                return;
            }

            // The spirit itself, already summoned to its slot, as though the
            // shrine had just done it.
            int body = StringExtensionMethods.GetStableHashCode("Fenvelor_GuardSpirit");
            // The body's ZDO is placed at the slot's home spot and carries the same worker, slot,
            // anchor and index as the record's state.
            var spot = GuardSpirit.HomeSpot(state.Anchor, state.Slot);
            var zdo = ZDOMan.instance.CreateNewZDO(spot, body);
            zdo.SetPrefab(body);
            zdo.Persistent = true;
            zdo.Set(ZDOVars.s_tamed, true);
            zdo.Set(ZDOVars.s_maxHealth, 200f);
            zdo.Set(ZDOVars.s_health, 200f);
            state.Worker = Guid.NewGuid();
            state.Phase = GuardState.Step.Idle;
            state.Status = "Idle";
            state.SummonedAt = GuardNetwork.Now;
            zdo.Set("fenvelor.guard.worker.v1", state.Worker.ToString("N"));
            zdo.Set("fenvelor.guard.slot.v1", state.SlotIdentity.ToString("N"));
            zdo.Set("fenvelor.guard.anchor.v1", state.Anchor);
            zdo.Set("fenvelor.guard.index.v1", state.Slot);
            // Links the record to the body through its Spawned connection.
            guardRecord.SetConnection(ZDOExtraData.ConnectionType.Spawned, zdo.m_uid);

            // A shrine made by the probe is assigned its crypt directly, by the
            // same rule the live flow uses.
            GuardAssign.Kind rule;
            string ruleName;
            float catchment;
            // Classify gives the rule kind, its name and the catchment radius for the mining post.
            // These fill the assignment fields, and Save writes the whole state back to the
            // record.
            GuardAssign.Classify(minePost, out rule, out ruleName, out catchment);
            state.AssignedPost = minePost.m_uid;
            state.AssignedAnchor = mineSpot;
            state.AssignedRadius = catchment;
            state.AssignedKind = (int)rule;
            state.AssignedName = ruleName;
            state.AssignedAt = GuardNetwork.Now;
            GuardRecord.Save(guardRecord, state);

            Log("setup: Orebringer shrine at " + mineSpot.ToString("0") + " (radius "
                + catchment.ToString("0") + ", Swamp key, kind " + rule + "), Hearthguard shrine at "
                + guardSpot.ToString("0") + " with a bronze sword, Hearthguard 1 assigned; crypt "
                + Describe(report) + "; away work " + AwayWork.Enabled);
            // The watch clock and the frame list start here, so Watch's timings and frame stats
            // leave out the setup.
            watchStart = Time.unscaledTime;
            frames.Clear();
            Next(Stage.Watch);
        }

        // Watch the pair: is the spirit there, what is blocking the gate, is
        // the crypt cleared.
        private void Watch()
        {
            // Runs once every 5 s; on the other frames only Update's frame time is added.
            if (!Every(5f)) return;
            var report = MiningDungeon.Inspect(zone);
            var state = GuardRecord.Read(guardRecord);
            // worker is null when the state cannot be read or no body is found for it, and the
            // body text then says so.
            var worker = state == null ? null : GuardRecord.Worker(guardRecord, state);

            string body = worker == null
                ? "no body"
                : (MiningDungeon.Interior(worker.GetPosition()) ? "inside " : "outside ")
                    + worker.GetPosition().ToString("0") + ", " + worker.GetFloat(ZDOVars.s_health, -1f).ToString("0") + " hp"
                    + (ZNetScene.instance.HaveInstance(worker) ? ", instance" : ", ZDO only")
                    + ", doing \"" + worker.GetString("fenvelor.guard.doing.v1", "") + "\"";
            // Mean and max of the frames since the previous pass, or since Setup, after which the
            // list is emptied for the next 5 s.
            float mean = frames.Count > 0 ? frames.Average() : 0f;
            float worst = frames.Count > 0 ? frames.Max() : 0f;
            frames.Clear();

            int doors = 0, closed = 0;
            scratch.Clear();
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), scratch, null);
            foreach (var z in scratch)
            {
                // Inner doors are interior ZDOs whose prefab has a Door with no key item; a door
                // counts as closed when its state int is 0 or unset.
                var prefab = MiningDungeon.Interior(z.GetPosition())
                    ? ZNetScene.instance.GetPrefab(z.GetPrefab())
                    : null;
                var door = prefab ? prefab.GetComponent<Door>() : null;
                if (!door || door.m_keyItem) continue;
                doors++;
                if (z.GetInt(ZDOVars.s_state, 0) == 0) closed++;
            }

            Log("watch " + (Time.unscaledTime - watchStart).ToString("0") + " s: inner doors " + doors
                + " (" + closed + " closed); crypt left "
                + GuardClearing.Left(report) + " (" + Describe(report) + "); hold "
                + DungeonHold.Instance.Describe(zone) + "; record "
                + (state == null ? "unreadable" : state.Phase + " \"" + state.Status + "\" assigned=" + state.Assigned)
                + "; body " + body + "; frames mean " + mean.ToString("0.0") + " max " + worst.ToString("0.0") + " ms");

            // The path check needs both a known gate and a Pathfinding instance, and it measures
            // from the gate's inside landing.
            if (MiningDungeon.Entrance(zone, out var gate) && Pathfinding.instance)
            {
                // The nearest unfired spawner: a path to it says whether the
                // crypt can be walked from the gate at all.
                var near = UnityEngine.Object.FindObjectsOfType<CreatureSpawner>()
                    .Where(x => MiningDungeon.Interior(x.transform.position)
                        && ZoneSystem.GetZone(x.transform.position) == zone
                        && x.m_nview && x.m_nview.IsValid()
                        && x.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == ZDOID.None)
                    .OrderBy(x => (x.transform.position - gate.LandInside).sqrMagnitude)
                    .FirstOrDefault();
                if (near)
                {
                    var from = gate.LandInside;
                    var to = near.transform.position;
                    var pf = Pathfinding.instance;
                    var miner = Fenvelor.Mining.MiningCryptNavigation.Agent(pf);
                    // The same agent with the passing filter armed.
                    Pathfinding.AgentType passing;
                    // Agent is read inside a Pass(true) scope, so the passing agent type is taken
                    // with the filter armed, and the scope closes right after.
                    using (new Fenvelor.Mining.MiningCryptNavigation.Pass(true))
                        passing = Fenvelor.Mining.MiningCryptNavigation.Agent(pf);
                    var path = new System.Collections.Generic.List<Vector3>();
                    // Try reuses one list. An ok result gives the corner count and how far the
                    // last corner ends from the spawner, for example "ok 12 corners, ends 0.4 m
                    // off".
                    string Try(Pathfinding.AgentType agent, bool full)
                    {
                        return pf.GetPath(from, to, path, agent, full, true, false)
                            ? "ok " + path.Count + " corners, ends " + (path.Count > 0 ? Vector3.Distance(path[path.Count - 1], to).ToString("0.0") + " m off" : "-")
                            : "no";
                    }
                    Log("paths landing -> nearest unfired spawner " + to.ToString("0.0") + " ("
                        + Vector3.Distance(from, to).ToString("0") + " m): miners full " + Try(miner, true)
                        + ", miners partial " + Try(miner, false)
                        + "; passing full " + Try(passing, true)
                        + ", passing partial " + Try(passing, false)
                        + "; agents " + (int)miner + "/" + (int)passing
                        + "; passing builds " + global::Fenvelor.Mining.MiningCryptNavigation.HiddenBuilds
                        + ", last hid " + global::Fenvelor.Mining.MiningCryptNavigation.HiddenLast + " pile colliders; "
                        + NavReport(from, miner) + " | " + NavReport(from, passing)
                        + " | to: " + NavReport(to, passing));
                }
            }

            // Six cleared passes, not necessarily in a row, end the run, so at least 25 s separate
            // the first and the sixth. Otherwise 720 s from Setup is the limit.
            if (report.Cleared)
            {
                Log("CLEARED after " + (Time.unscaledTime - watchStart).ToString("0") + " s with nobody near");
                if (++clearedWatches >= 6) Finish();
            }
            else if (Time.unscaledTime - watchStart > 720f)
            {
                Log("not cleared within 12 minutes");
                Finish();
            }
        }

        private void Report(string what)
        {
            // Nothing is logged, and nothing cleared, when no frames were collected.
            if (frames.Count == 0) return;
            var sorted = frames.OrderBy(f => f).ToList();
            // p95 is the element at index Count times 0.95, rounded down: 100 frames give index
            // 95, 10 give 9 and 1 gives 0, so the index stays in range.
            Log(what + ": " + frames.Count + " frames, mean " + frames.Average().ToString("0.0")
                + " ms, p95 " + sorted[(int)(sorted.Count * 0.95f)].ToString("0.0")
                + " ms, max " + sorted.Last().ToString("0.0") + " ms");
            frames.Clear();
        }

        /// <summary>
        /// One-line summary of an Inspect report, used by every stage that logs the crypt's counts.
        /// </summary>
        private static string Describe(MiningDungeon.Report r)
        {
            return "located=" + r.Located + " latent=" + r.Latent + " piles=" + r.Piles
                + " eggs=" + r.Eggs + " triggers=" + r.Triggers + " creatures=" + r.Creatures
                + " ore=" + r.Ore + " gates closed/open=" + r.ClosedGates + "/" + r.OpenGates
                + " cleared=" + r.Cleared;
        }

        private void Finish()
        {
            // Stages before Rooms log n/a because the crypt may not be loaded yet.
            Log("after the probe: " + (stage >= Stage.Rooms ? Describe(MiningDungeon.Inspect(zone)) : "n/a"));
            // Done stops Update and the per-frame Hold, so the zone is no longer held after this.
            stage = Stage.Done;
            Log("DONE");
        }
    }
}
