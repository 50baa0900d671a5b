using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Mining
{
  // Reading a sunken crypt for mining: whether its entrance is found, what still guards it, how
  // much ore is left, and how a worker gets in and out through its entrance portals.
  internal static class MiningDungeon
  {
    // Dungeon interiors sit above this height, which is what makes the interior separable from
    // every surface site without doing any terrain work.
    internal const float InteriorHeight = 3000f;

    // How far above the floor a worker hovers inside.
    internal const float HoverInside = 1f;
    internal const float Approach = 4f;
    internal const float Near = 1.5f;
    internal const float CornerReach = 0.1f;
    internal const float GateReach = 24f;
    internal const string BlockedKey = "fenvelor.mining.blocked.since";

    internal static void Blocked(ZDO worker, bool blocked)
    {
      // Only the owner of the ZDO writes, so peers do not overwrite each other's timestamps.
      if (worker.GetOwner() != ZNet.GetUID())
      {
        return;
      }
      long since = worker.GetLong(BlockedKey, 0);
      // Zero means not blocked. The first time stays in place while the worker remains blocked, so
      // it records how long the worker has been blocked.
      if (blocked && since == 0)
      {
        worker.Set(BlockedKey, MiningNetwork.Now);
      }
      else if (!blocked && since != 0)
      {
        worker.Set(BlockedKey, 0);
      }
    }

    // Cached behind this: one sector can hold hundreds of objects, and the gate scan, the label
    // and the warding check would otherwise each walk one every frame they are asked.
    internal const float ReportSeconds = 5f;
    private static readonly Dictionary<Vector2s, Report> reports = new Dictionary<Vector2s, Report>();
    private static ZDOMan reportManager;

    internal sealed class Report
    {
      internal Vector2s Zone;
      internal ZDOID Proxy;
      internal Vector3 Anchor;
      internal bool Located;
      internal float At;
      // Spawners that have not spawned yet and are not held back by global keys.
      internal int Latent;
      // Spawn areas (body piles).
      internal int Piles;
      // Egg hatches.
      internal int Eggs;
      // Trigger spawners.
      internal int Triggers;
      internal int Creatures;
      internal int Ore;
      internal int ClosedGates;
      internal int OpenGates;

      internal bool Cleared => Located && Latent == 0 && Piles == 0 && Eggs == 0 && Triggers == 0 &&
        Creatures == 0 && ClosedGates == 0;

      // The reason label.
      internal string Reason
      {
        get
        {
          if (!Located)
          {
            return "entrance not found";
          }
          List<string> what = new List<string>();
          if (ClosedGates > 0)
          {
            what.Add("gate closed");
          }
          if (Creatures > 0)
          {
            what.Add(Creatures + (Creatures == 1 ? " creature" : " creatures"));
          }
          if (Piles > 0)
          {
            what.Add(Piles + (Piles == 1 ? " body pile" : " body piles"));
          }
          if (Latent > 0)
          {
            what.Add(Latent + (Latent == 1 ? " unvisited spawner" : " unvisited spawners"));
          }
          if (Eggs > 0)
          {
            what.Add(Eggs + (Eggs == 1 ? " egg" : " eggs"));
          }
          if (Triggers > 0)
          {
            what.Add(Triggers + (Triggers == 1 ? " trap spawner" : " trap spawners"));
          }
          return what.Count > 0 ? string.Join(", ", what) : "cleared";
        }
      }
    }

    // The encounter test itself is kept off the scan so it can be tested without a world, and so
    // every prefab is classified once rather than once per object.
    internal enum Encounter
    {
      None,
      Spawner,
      Pile,
      Egg,
      Trigger,
      Creature,
      Ore,
      Gate
    }

    private static readonly Dictionary<int, Encounter> encounters = new Dictionary<int, Encounter>();
    private static ZNetScene encounterScene;

    private static readonly Dictionary<Vector2s, GatewayCache> gateways = new Dictionary<Vector2s, GatewayCache>();

    private sealed class GatewayCache
    {
      internal Gateway Gateway;
      internal float At;
    }

    internal static bool Interior(Vector3 point) => point.y > InteriorHeight;

    // True when both points are inside interiors of two different zones. Every interior has one
    // shared roof height.
    internal static bool OtherCrypt(Vector3 a, Vector3 b) =>
      Interior(a) && Interior(b) && ZoneSystem.GetZone(a) != ZoneSystem.GetZone(b);

    // Distance between two points. Between an interior and the surface only the horizontal
    // distance counts.
    internal static float Distance(Vector3 a, Vector3 b) =>
      Interior(a) != Interior(b) ? Utils.DistanceXZ(a, b) : Vector3.Distance(a, b);

    internal const string OreLocationPrefix = "SunkenCrypt";

    // A spawner whose global keys keep it from spawning.
    internal static bool Dormant(int prefab)
    {
      CreatureSpawner spawner = encounterScene ? encounterScene.GetPrefab(prefab)?.GetComponentInChildren<CreatureSpawner>(true) : null;
      return spawner ? Dormant(spawner.m_requiredGlobalKey, spawner.m_blockingGlobalKey,
        key => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key)) : false;
    }

    internal static bool Dormant(string required, string blocking, Func<string, bool> haveKey) =>
      !string.IsNullOrEmpty(required) && !haveKey(required) ||
      !string.IsNullOrEmpty(blocking) && haveKey(blocking);

    internal static bool HoldsOre(ZDO proxy)
    {
      ZoneSystem.ZoneLocation location =
        proxy != null && ZoneSystem.instance ? ZoneSystem.instance.GetLocation(proxy.GetInt(ZDOVars.s_location)) : null;
      return location != null && location.m_prefabName != null &&
        location.m_prefabName.StartsWith(OreLocationPrefix, StringComparison.Ordinal);
    }

    // What the node should say.
    internal static string CryptLabel(Report report, bool warded, bool mining,
      bool finished = false, bool renewable = false)
    {
      if (report == null || !report.Located)
      {
        return "Sunken crypt";
      }
      if (renewable)
      {
        return "Sunken crypt: mining done, ready to renew";
      }
      if (report.Ore == 0 || (finished && !mining))
      {
        return "Sunken crypt: mining done";
      }
      if (mining)
      {
        return "Sunken crypt: being mined";
      }
      return report.Open(warded) ? "Sunken crypt: open, " + report.Ore + (report.Ore == 1 ? " ore pile" : " ore piles") :
        report.ClosedGates > 0 ? "Sunken crypt: gate closed" : "Sunken crypt: not cleared (" + report.Blocker(warded) + ")";
    }

    internal static void Forget()
    {
      reports.Clear();
      encounters.Clear();
      gateways.Clear();
      navs.Clear();
    }

    #region basic reading and navigating
    internal static Report Inspect(Vector2s zone)
    {
      if (reportManager != ZDOMan.instance)
      {
        reports.Clear();
        reportManager = ZDOMan.instance;
      }
      // Reports are reused for ReportSeconds of unscaled time, so pausing or slowing the game does
      // not keep a stale report alive; a new world manager discards every cached report.
      if (reports.TryGetValue(zone, out Report cached) && Time.unscaledTime - cached.At < ReportSeconds)
      {
        return cached;
      }
      // Past 256 zones the whole cache is dropped rather than trimmed, which bounds memory at the
      // cost of rescanning every zone once.
      if (reports.Count >= 256)
      {
        reports.Clear();
      }
      // The report is stored before the scan, so an early return below still caches an empty,
      // unlocated report for the full interval.
      Report report = new Report { Zone = zone, At = Time.unscaledTime };
      reports[zone] = report;
      ZDOMan zdos = ZDOMan.instance;
      if (zdos?.m_objectsBySector == null)
      {
        return report;
      }
      uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
      // Sector index 0 and indexes past the table are treated as outside the tracked world,
      // leaving the report unlocated.
      if (sector == 0 || sector >= zdos.m_objectsBySector.Length)
      {
        return report;
      }
      List<ZDO> list = zdos.m_objectsBySector[(int)sector];
      if (list == null)
      {
        return report;
      }
      GameObject proxyPrefab = ZoneSystem.instance ? ZoneSystem.instance.m_locationProxyPrefab : null;
      // Falls back to the name "LocationProxy" when the zone system is not up, so the proxy can
      // still be matched by its stable hash.
      int proxyHash = (proxyPrefab ? proxyPrefab.name : "LocationProxy").GetStableHashCode();
      List<KeyValuePair<Vector3, bool>> gates = new List<KeyValuePair<Vector3, bool>>();
      foreach (ZDO current in list)
      {
        if (current == null || !current.IsValid())
        {
          continue;
        }
        Vector3 point = current.GetPosition();
        int prefab = current.GetPrefab();
        // Surface objects are only looked at for the location proxy and for gates; monsters and
        // ore above ground never count against a crypt.
        if (!Interior(point))
        {
          if (prefab == proxyHash)
          {
            report.Proxy = current.m_uid;
            report.Anchor = point;
            report.Located = true;
          }
          else if (Classify(prefab) == Encounter.Gate)
          {
            // Gates are gathered first and counted only after the scan, because the anchor they
            // are measured from may appear later in the list. A nonzero state means open.
            gates.Add(new KeyValuePair<Vector3, bool>(point, current.GetInt(ZDOVars.s_state) != 0));
          }
          continue;
        }
        switch (Classify(prefab))
        {
          case Encounter.Spawner:
            // A spawner that has already spawned holds a connection to its creature, and that
            // creature is counted on its own; only spawners with no connection that are not
            // dormant remain latent.
            if (current.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == ZDOID.None &&
              !Dormant(prefab))
            {
              report.Latent++;
            }
            break;
          case Encounter.Pile:
            report.Piles++;
            break;
          case Encounter.Egg:
            report.Eggs++;
            break;
          case Encounter.Trigger:
            report.Triggers++;
            break;
          case Encounter.Creature:
            // Tamed creatures never hold a crypt back.
            if (!current.GetBool(ZDOVars.s_tamed))
            {
              report.Creatures++;
            }
            break;
          case Encounter.Ore:
            report.Ore++;
            break;
        }
      }
      // Without a proxy there is no anchor, so gates stay uncounted and the report is never open.
      if (report.Located)
      {
        foreach (KeyValuePair<Vector3, bool> gate in gates)
        {
          // Only the horizontal distance is used, so a gate up to GateReach from the anchor counts
          // whatever its height.
          if (Utils.DistanceXZ(gate.Key, report.Anchor) > GateReach)
          {
            continue;
          }
          if (gate.Value)
          {
            report.OpenGates++;
          }
          else
          {
            report.ClosedGates++;
          }
        }
      }
      return report;
    }

    private static Encounter Classify(int prefab)
    {
      // Prefab hashes are only meaningful for one scene, so a new scene clears the classification
      // cache.
      if (encounterScene != ZNetScene.instance)
      {
        encounters.Clear();
        encounterScene = ZNetScene.instance;
      }
      if (encounters.TryGetValue(prefab, out Encounter cached))
      {
        return cached;
      }
      // Bounds the cache at 4096 prefabs by clearing it whole.
      if (encounters.Count >= 4096)
      {
        encounters.Clear();
      }
      // The eligible ore set is read only on a cache miss, so a change to it shows up only after
      // the cache is cleared.
      Encounter result = Classify(encounterScene ? encounterScene.GetPrefab(prefab) : null, MiningTargets.Eligible());
      encounters[prefab] = result;
      return result;
    }

    internal static Encounter Classify(GameObject prefab, Dictionary<int, MiningState.Kind> eligible)
    {
      // The checks run in order and the first match wins: a character that also carries a spawner
      // counts as a creature, and a player is never an encounter.
      if (!prefab || prefab.GetComponent<Player>())
      {
        return Encounter.None;
      }
      if (prefab.GetComponent<Character>())
      {
        return Encounter.Creature;
      }
      if (prefab.GetComponentInChildren<CreatureSpawner>(true))
      {
        return Encounter.Spawner;
      }
      if (prefab.GetComponentInChildren<SpawnArea>(true))
      {
        return Encounter.Pile;
      }
      if (prefab.GetComponentInChildren<EggHatch>(true))
      {
        return Encounter.Egg;
      }
      if (prefab.GetComponentInChildren<TriggerSpawner>(true))
      {
        return Encounter.Trigger;
      }
      Door door = prefab.GetComponent<Door>();
      // Only doors that need a key count as gates; ordinary doors are ignored.
      if (door && door.m_keyItem)
      {
        return Encounter.Gate;
      }
      // Ore is matched on the hash of the prefab name, so a prefab whose name changes at runtime
      // would not match.
      return eligible != null && eligible.ContainsKey(prefab.name.GetStableHashCode()) ? Encounter.Ore : Encounter.None;
    }

    internal static bool Entrance(Vector2s zone, out Gateway gateway)
    {
      // A null gateway is cached too, so a zone whose location is not loaded is not looked up
      // again until ReportSeconds pass.
      if (gateways.TryGetValue(zone, out GatewayCache cached) && Time.unscaledTime - cached.At < ReportSeconds)
      {
        gateway = cached.Gateway;
        return gateway != null;
      }
      gateway = Gateways(Location.GetZoneLocation(zone));
      if (gateways.Count >= 256)
      {
        gateways.Clear();
      }
      gateways[zone] = new GatewayCache { Gateway = gateway, At = Time.unscaledTime };
      return gateway != null;
    }

    internal static Gateway Gateways(Location location)
    {
      if (!location)
      {
        return null;
      }
      Teleport outside = null;
      Teleport inside = null;
      foreach (Teleport candidate in location.GetComponentsInChildren<Teleport>(true))
      {
        if (!candidate.m_targetPoint)
        {
          continue;
        }
        if (Interior(candidate.transform.position))
        {
          // The first portal found on each side is kept, and portals without a target point are
          // skipped.
          inside = inside ? inside : candidate;
        }
        else
        {
          outside = outside ? outside : candidate;
        }
      }
      if (!outside || !inside)
      {
        return null;
      }
      return new Gateway
      {
        Outside = outside.transform.position,
        Inside = inside.transform.position,
        OutForward = Flat(outside.transform.forward),
        LandInside = inside.transform.position + inside.transform.forward - inside.transform.up,
        LandOutside = outside.transform.position + outside.transform.forward - outside.transform.up
      };
    }

    internal sealed class Gateway
    {
      internal Vector3 Outside;
      internal Vector3 Inside;
      internal Vector3 LandInside;
      internal Vector3 LandOutside;
      internal Vector3 OutForward;
    }
    #endregion
    #region Navigation

    private static Vector3 Flat(Vector3 v)
    {
      v.y = 0f;
      // A forward that is nearly vertical has no usable horizontal direction, so the world forward
      // is used instead.
      return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
    }

    // Cached per worker: the route is only recomputed when the goal has plainly moved or the route
    // has grown old, so a worker does not pay for a path every frame while it walks.
    internal const float PathSeconds = 5f;
    internal const float PathRetrySeconds = 1f;
    internal const float EscapeSeconds = 5f;
    private const int Leaving = 2;
    private static readonly Dictionary<ZDOID, Nav> navs = new Dictionary<ZDOID, Nav>();

    private static Nav NavOf(ZDOID id)
    {
      if (!navs.TryGetValue(id, out Nav nav))
      {
        // Past 512 workers every route is dropped together, and each worker recomputes its route
        // on its next step.
        if (navs.Count >= 512)
        {
          navs.Clear();
        }
        nav = new Nav();
        navs[id] = nav;
      }
      return nav;
    }

    private sealed class Nav
    {
      internal List<Vector3> Corners;
      internal int Index;
      internal int Stage;
      internal Vector3 Target;
      internal Vector3 Approach;
      internal float ComputedAt = float.NegativeInfinity;
      internal float EscapedAt = float.NegativeInfinity;
      internal Vector3 EscapedFrom;
      internal string Problem;
    }

    // Drops the worker's cached route so the next step computes a new one.
    internal static void Repath(ZDOID worker)
    {
      if (navs.TryGetValue(worker, out Nav nav))
      {
        nav.Corners = null;
      }
    }

    // What the dungeon will not allow a worker to do, for the setup panel.
    internal static string Problem(ZDOID id) => navs.TryGetValue(id, out Nav nav) ? nav.Problem : null;

    // The next waypoint for a worker moving between the surface and a dungeon interior, or within
    // one. Travel between the two goes through the zone's entrance portals.
    internal static bool Next(ZDOID id, Vector3 from, Vector3 target, out Vector3 waypoint,
      out bool jump, ZDOID except = default)
    {
      waypoint = target;
      jump = false;
      bool fromIn = Interior(from);
      bool targetIn = Interior(target);
      // Inside, with the target outside or in another crypt : leave through this crypt's entrance
      // first.
      bool other = fromIn && (!targetIn || OtherCrypt(from, target));
      Nav nav = NavOf(id);
      // Just put out of a crypt : fly to the approach in front of the entrance before anything else.
      if (!fromIn && nav.Stage == Leaving)
      {
        if (Utils.DistanceXZ(from, nav.Approach) < Near)
        {
          nav.Stage = 0;
        }
        else
        {
          waypoint = nav.Approach;
          return true;
        }
      }
      if (fromIn == targetIn && !other)
      {
        if (!fromIn)
        {
          nav.Stage = 0;
          nav.Problem = null;
          return true;
        }
        // Already at the target inside.
        if ((from - target).sqrMagnitude < .01f && MiningCryptMotion.Clear(from, target))
        {
          return true;
        }
      }
      // Going in, the entrance belongs to the target's zone; coming out, it belongs to the zone
      // the worker is in.
      if (!Entrance(ZoneSystem.GetZone(fromIn ? from : target), out Gateway gateway))
      {
        nav.Problem = "Dungeon entrance not loaded";
        return false;
      }
      Vector3 hover = Vector3.up * HoverInside;
      if (!fromIn)
      {
        // Fly to the approach in front of the outer entrance, then to the entrance itself, and
        // go in.
        Vector3 approach = gateway.Outside + gateway.OutForward * Approach + hover;
        Vector3 hatch = gateway.Outside + hover;
        // Stage 1 means the approach has been reached. The worker then moves straight to the
        // portal, so it comes at the portal from the front.
        if (nav.Stage < 1)
        {
          if (Utils.DistanceXZ(from, approach) < Near)
          {
            nav.Stage = 1;
          }
          else
          {
            waypoint = approach;
            nav.Problem = null;
            return true;
          }
        }
        // The jump is only reported here; the caller is expected to move the worker to the landing
        // point.
        if (Utils.DistanceXZ(from, hatch) < Near)
        {
          // Jump to the landing inside, still a hover above it.
          jump = true;
          waypoint = gateway.LandInside + hover;
          nav.Stage = 0;
          nav.Corners = null;
          return true;
        }
        waypoint = hatch;
        return true;
      }
      Vector3 inside = gateway.LandInside + hover;
      // Leaving uses the full 3D distance to the inner landing plus a clear line check, so a
      // worker on another floor directly above or below the landing does not jump.
      if (other)
      {
        if (Vector3.Distance(from, inside) < Near && MiningCryptMotion.Clear(from, inside))
        {
          jump = true;
          waypoint = gateway.LandOutside + hover;
          nav.Corners = null;
          nav.Stage = Leaving;
          // The next step outside flies to this point first, which moves the worker out of the
          // portal's trigger.
          nav.Approach = gateway.Outside + gateway.OutForward * Approach + hover;
          return true;
        }
        target = inside;
      }
      return Follow(nav, from, target, inside, except, out waypoint);
    }

    private static bool Follow(Nav nav, Vector3 from, Vector3 target, Vector3 landing, ZDOID except, out Vector3 waypoint)
    {
      float now = Time.unscaledTime;
      // The goal counts as moved only past 1 unit (squared distance 1), so small shifts keep the
      // current route.
      bool moved = (target - nav.Target).sqrMagnitude > 1f;
      if (nav.Corners == null || moved || now - nav.ComputedAt > PathSeconds)
      {
        if (moved)
        {
          nav.Corners = null;
        }
        // Recomputing is limited to once per PathRetrySeconds. When a goal has moved within that
        // window, the worker waits in place with no route.
        if (now - nav.ComputedAt >= PathRetrySeconds)
        {
          nav.ComputedAt = now;
          nav.Target = target;
          List<Vector3> corners = new List<Vector3>();
          // The route is solved at the worker's foot height.
          Vector3 eye = Vector3.up * HoverInside;
          // Route, landing and target are shifted down by the hover height, and hover is added
          // back to each corner in Advance.
          bool found = MiningCrypt.Route(from - eye, target - eye, landing - eye, corners, except);
          if (!found && MiningCrypt.Via(except, target, out Vector3 around) &&
            MiningCrypt.Route(from - eye, around - eye, landing - eye, corners, except))
          {
            // No direct route : go by way of an intermediate point, then on to the target.
            corners.Add(target - eye);
            found = true;
          }
          if (found)
          {
            // The first leg of the route must be a clear straight run from here.
            int look = 0;
            // Advance is given a local index here, so nav.Index is untouched until the route is
            // accepted.
            found = MiningCryptMotion.Clear(from, Advance(corners, ref look, from, target));
          }
          // The escape is tried again before EscapeSeconds pass only if the worker has moved more
          // than 0.5 units (squared 0.25).
          if (!found && (now - nav.EscapedAt >= EscapeSeconds || (from - nav.EscapedFrom).sqrMagnitude > 0.25f))
          {
            // No route : try an escape path, at most once per EscapeSeconds unless the worker has
            // moved since the last try.
            nav.EscapedAt = now;
            nav.EscapedFrom = from;
            found = MiningCrypt.Escape(from, target - eye, landing - eye, corners, except);
          }
          if (found)
          {
            nav.Corners = corners;
            nav.Index = 0;
            nav.Problem = null;
          }
          else
          {
            nav.Corners = null;
            nav.Problem = "No open way inside the dungeon";
          }
        }
        if (nav.Corners == null)
        {
          waypoint = from;
          return false;
        }
      }
      // Even between recomputes each leg is checked for a clear line, so a passage that closes
      // after routing stops the worker.
      waypoint = Advance(nav.Corners, ref nav.Index, from, target);
      if (!MiningCryptMotion.Clear(from, waypoint))
      {
        // The leg about to be flown is not a clear straight run : drop the path and stay put
        // until a new one is found.
        nav.Corners = null;
        nav.Problem = "Crypt passage blocked";
        waypoint = from;
        return false;
      }
      return true;
    }

    internal static Vector3 Advance(List<Vector3> corners, ref int index, Vector3 from, Vector3 target)
    {
      const float Reach = CornerReach;
      Vector3 hover = Vector3.up * HoverInside;
      // Corners within CornerReach (0.1) of the worker are skipped. After the last corner the
      // target itself becomes the waypoint.
      while (index < corners.Count && Vector3.Distance(from, corners[index] + hover) < Reach)
      {
        index++;
      }
      return index < corners.Count ? corners[index] + hover : target;
    }
    #endregion
    #region Placement

    // Where a worker searching for a dungeon entrance may stand instead. Inside a dungeon the
    // point is kept as it is; on the surface the usual clamp applies.
    internal static Vector3 Clamp(Vector3 point, Vector3 anchor, float radius) =>
      Interior(point) ? point : Farming.FarmSpiritTravel.Clamp(point, anchor, radius);
    #endregion
  }
}
