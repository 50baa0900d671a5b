/*
 * Runs haulwright posts on the server for workers outside every player's area, and stops running
 * whenever the world is not a ready server. Post ZDOs are found in timed batches and kept in a
 * round-robin list. Each frame, pending relay calls are retried, then posts are ticked within a
 * 1.5 ms budget. Each tick does three things for a post's workers: it moves them along routes on
 * their shrine graph, force-sends their related ZDOs to the peers that own them, and leases a site
 * around the chest each worker serves. Leasing asks SerpentActivity to acquire the chest and
 * nearby ward objects, and Drop or Clear settles the lease. All cached state is wiped when the
 * ZNet or ZNetScene instance changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Fenvelor.Diagnostics;
using Fenvelor.Farming;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;

namespace Fenvelor.Hauling;

/// <summary>Drives haulwright shrines on the server while no player is near: discovers posts, answers relay calls, moves workers along their routes and keeps the chests they work on loaded.</summary>
internal sealed class HaulerActivity : MonoBehaviour
{
	/// <summary>
	/// Pause before the next full discovery scan, once the id buffer is used up or a scan finds
	/// nothing.
	/// </summary>
	internal const float DiscoverySeconds = 60f;
	internal const float CallRetrySeconds = 1f;
	/// <summary>
	/// A call that is still unanswered after this many seconds is dropped.
	/// </summary>
	internal const float CallWindowSeconds = 30f;
	internal const float ForwardSeconds = 3f;
	/// <summary>
	/// How long a post's cached list of record ids is reused before it is read again from the post.
	/// </summary>
	internal const float RecordsSeconds = 10f;
	/// <summary>
	/// SiteSeconds is how long a site may go without a lease before Update drops it.
	/// ProtectionSeconds is how often a site's ward objects are rescanned. WardReach is the census
	/// reach around the chest and the post.
	/// </summary>
	internal const float TickSeconds = .2f, MapSeconds = 1f, MapMemorySeconds = 5f, SiteSeconds = 3f, ProtectionSeconds = 10f, WardReach = 64f;
	internal const int MaxSiteObjects = 64;
	/// <summary>
	/// Checked before each post is ticked, so a single Tick can still push the frame past this
	/// limit.
	/// </summary>
	internal const double BudgetMs = 1.5;
	internal const string WakingStatus = "Waking the chest's surroundings", LoadingStatus = "Loading the chest's surroundings", FarStatus = "Far away - loaded when the Haulwright goes there";
	/// <summary>
	/// Set in Awake; OnDestroy clears it only if it still points at this component.
	/// </summary>
	internal static HaulerActivity Instance;
	ZNet world; ZNetScene scene;
	/// <summary>
	/// known holds the same ids as posts, so neither discovery nor Notice can add a post twice.
	/// </summary>
	readonly List<ZDO> posts = new();
	/// <summary>
	/// Ids from the last scan; discoveryCursor marks how far validation has got.
	/// </summary>
	readonly List<ZDOID> discovered = new();
	readonly HashSet<ZDOID> known = new();
	readonly Dictionary<ZDOID, Track> tracks = new();
	readonly Dictionary<ZDOID, Request> calls = new();
	readonly Dictionary<ZDOID, Flight> flights = new();
	/// <summary>
	/// Time of the last move step for each worker, used to size the next step.
	/// </summary>
	readonly Dictionary<ZDOID, float> moved = new();
	readonly Dictionary<Guid, Site> sites = new();
	/// <summary>
	/// Mustering workers keyed by record id, which Report sends out as map entries.
	/// </summary>
	readonly Dictionary<ZDOID, Called> called = new();
	/// <summary>
	/// PrivateArea radius for each prefab hash; 0 means the prefab has no ward.
	/// </summary>
	readonly Dictionary<int, float> wardRadii = new();
	readonly Stopwatch budget = new();
	int cursor, discoveryCursor;
	float nextScan, nextMap;
	/// <summary>
	/// A flight that Move has not touched for this long is forgotten in Update.
	/// </summary>
	internal const float FlightMemorySeconds = 30f;
	internal int PendingCalls => calls.Count;
	internal int ActiveSites => sites.Count;
	internal int CalledHaulers => called.Count;

	void Awake() => Instance = this;
	void OnDestroy() { Clear(); if (Instance == this) Instance = null; }

	void Clear()
	{
		// Each site is settled before the maps are cleared, so SerpentActivity keeps no lease that
		// nothing here can settle later.
		foreach (var s in sites.Values) SerpentActivity.Instance?.Settle(s.Key);
		posts.Clear(); discovered.Clear(); known.Clear(); tracks.Clear(); calls.Clear(); moved.Clear(); sites.Clear(); called.Clear(); wardRadii.Clear(); flights.Clear();
		cursor = discoveryCursor = 0;
		nextScan = nextMap = 0;
	}

	/// <summary>
	/// Deterministic, so a given post identity and chest always map to the same key across ticks.
	/// Two posts serving one chest get different keys. The key is the first 16 bytes of a SHA-256
	/// hash.
	/// </summary>
	internal static Guid SiteKey(Guid post, ZDOID subject)
	{
		using var sha = SHA256.Create();
		var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("Fenvelor.HaulerSite.v1:" + post.ToString("N") + ":" + subject.UserID + ":" + subject.ID));
		return new Guid(hash.Take(16).ToArray());
	}

	void Update()
	{
		// The cached ZDOs belong to the previous world's ZDOMan, so everything is reset.
		if (world != ZNet.instance || scene != ZNetScene.instance) { Clear(); world = ZNet.instance; scene = ZNetScene.instance; }
		if (!world || !world.IsServer() || ZDOMan.instance == null || !scene || !ZoneSystem.instance || !HaulerRegistration.Ready || !HaulerNetwork.Instance || !SerpentActivity.Instance) return;
		using var measured = new RuntimePerformance.Sample(RuntimePerformance.Loop.Hauler);
		budget.Restart();
		float now = Time.unscaledTime;
		Discover(now);
		Calls(now);
		if (now >= nextMap) { nextMap = now + MapSeconds; Report(now); }
		// left counts the posts visited, so each post is ticked at most once per frame. On a
		// removal, left-- cancels the increment because posts.Count has also shrunk.
		for (int left = 0; left < posts.Count && budget.Elapsed.TotalMilliseconds < BudgetMs; left++)
		{
			cursor %= posts.Count;
			var post = posts[cursor++];
			if (post == null || !post.IsValid() || ZDOMan.instance.GetZDO(post.m_uid) != post || post.GetPrefab() != "Fenvelor_HaulerPost".GetStableHashCode())
			{
				if (post != null) { known.Remove(post.m_uid); tracks.Remove(post.m_uid); }
				// Stepping cursor back means the element that shifts into this slot is visited
				// next. For example, with three posts and the one at index 2 removed, cursor
				// becomes 2 and then wraps to 0.
				posts.RemoveAt(--cursor);
				left--;
				continue;
			}
			Tick(post, now);
		}
		// This also releases sites whose post has stopped ticking or no longer wants them.
		foreach (var stale in sites.Values.Where(s => now - s.Touched > SiteSeconds).ToArray()) Drop(stale);
		if (flights.Count > 0)
		{
			var lost = flights.Where(p => now - p.Value.Seen > FlightMemorySeconds).Select(p => p.Key).ToArray();
			foreach (var z in lost) flights.Remove(z);
		}
	}

	/// <summary>
	/// Runs at most every 0.1 s. While buffered ids remain, it validates up to 16 and adds new
	/// posts. Once the buffer is used up it waits DiscoverySeconds, then refills from every ZDO
	/// holding the post's string key. For example, 40 ids are taken in batches of 16, 16 and 8 over
	/// about 0.3 s.
	/// </summary>
	void Discover(float now)
	{
		if (now < nextScan) return;
		nextScan = now + .1f;
		if (discoveryCursor < discovered.Count)
		{
			for (int i = 0; i < 16 && discoveryCursor < discovered.Count; i++)
			{
				var z = ZDOMan.instance.GetZDO(discovered[discoveryCursor++]);
				if (z != null && z.IsValid() && z.GetPrefab() == "Fenvelor_HaulerPost".GetStableHashCode() && known.Add(z.m_uid)) posts.Add(z);
			}
			if (discoveryCursor >= discovered.Count) nextScan = now + DiscoverySeconds;
			return;
		}
		discovered.Clear();
		discoveryCursor = 0;
		discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "fenvelor.hauler.post.v1".GetStableHashCode()));
		if (discovered.Count == 0) nextScan = now + DiscoverySeconds;
	}

	/// <summary>
	/// Lets other code register a post at once rather than waiting for the next discovery pass.
	/// </summary>
	internal void Notice(ZDO post)
	{
		if (post == null || !post.IsValid() || post.GetPrefab() != "Fenvelor_HaulerPost".GetStableHashCode() || !world || !world.IsServer()) return;
		if (known.Add(post.m_uid)) posts.Add(post);
	}

	/// <summary>
	/// Queues a Request for each living record with a healthy worker on shrines the player may
	/// access. The return value is the text shown to the player. With two shrines, one of them
	/// warded and no workers, withheld (1) differs from the shrine count (2), so the reply is "no
	/// Haulwrights to call".
	/// </summary>
	internal string Call(ZDO relay, long peer, long player, ZDOID character)
	{
		if (relay == null || !relay.IsValid() || !world || !world.IsServer()) return "That relay is gone.";
		var shrines = HaulerMuster.Reach(relay.GetPosition(), HaulerRange.Nearby);
		int count = 0, withheld = 0;
		var now = Time.unscaledTime;
		foreach (var post in shrines)
		{
			if (!FarmSettingsNetwork.HasAccess(post.GetPosition(), player)) { withheld++; continue; }
			Notice(post);
			// The same slots that paint the map name the messengers.
			foreach (var link in HaulerRecord.Slots(post))
			{
				var s = HaulerRecord.Read(link);
				if (s == null || !s.Living) continue;
				var worker = HaulerRecord.Worker(link, s);
				if (worker == null || worker.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
				// Keyed by record id, so a later call replaces an earlier one for the same worker.
				calls[link.m_uid] = new Request { At = relay.GetPosition(), Relay = relay.m_uid, Until = now + CallWindowSeconds, Peer = peer, Player = player, Character = character };
				count++;
			}
		}
		if (count > 0) return "Calling " + count + (count == 1 ? " Haulwright" : " Haulwrights") + " here. Each finishes its current job, gathers here for a minute, then resumes. Watch them on the map.";
		if (shrines.Count == 0) return "No Haulwright shrine is connected to this relay.";
		return withheld != shrines.Count ? "The connected shrine has no Haulwrights to call." : "The connected Haulwright shrine is warded against you.";
	}

	/// <summary>
	/// Works over a copy because entries are removed mid-loop. Each call is re-issued every
	/// CallRetrySeconds until it is answered, expires, or its worker dies. A new Request has
	/// NextTry 0, so its first issue happens on the next frame.
	/// </summary>
	void Calls(float now)
	{
		if (calls.Count == 0) return;
		foreach (var pair in calls.ToArray())
		{
			var owner = ZDOMan.instance.GetZDO(pair.Key);
			var call = pair.Value;
			var s = HaulerRecord.Read(owner);
			// A call against a Haulwright already mustering beside the relay is answered.
			if (owner == null || s == null || !s.Living || now > call.Until || (s.Called != 0 && (s.MusterAt - call.At).sqrMagnitude < .01f)) { calls.Remove(pair.Key); continue; }
			if (now < call.NextTry) continue;
			call.NextTry = now + CallRetrySeconds;
			var worker = HaulerRecord.Worker(owner, s);
			if (worker == null || worker.GetFloat(ZDOVars.s_health, 1f) <= 0f) { calls.Remove(pair.Key); continue; }
			MiningActivity.Claim(owner);
			HaulerNetwork.Instance.IssueCall(owner, s, worker, call.At, call.Relay, call.Peer, call.Player, call.Character);
		}
	}

	/// <summary>
	/// Prunes map entries not refreshed within MapMemorySeconds. It then sends each ready peer, and
	/// a local host player under its own UID, the nearby entries chosen by HaulerMap.Around.
	/// </summary>
	void Report(float now)
	{
		foreach (var z in called.Where(p => now - p.Value.Seen > MapMemorySeconds).Select(p => p.Key).ToArray()) called.Remove(z);
		if (called.Count == 0) return;
		var players = new List<KeyValuePair<long, Vector3>>();
		if (Player.m_localPlayer) players.Add(new KeyValuePair<long, Vector3>(ZNet.GetUID(), Player.m_localPlayer.transform.position));
		foreach (var peer in world.GetPeers())
			if (peer.IsReady() && peer.m_characterID != ZDOID.None) players.Add(new KeyValuePair<long, Vector3>(peer.m_uid, peer.GetRefPos()));
		var entries = called.Values.Select(c => new HaulerMap.Entry { Hauler = c.Worker, At = c.At, Relay = c.Relay }).ToList();
		foreach (var player in players)
		{
			var near = HaulerMap.Around(entries, player.Value, 24);
			if (near.Count > 0) HaulerNetwork.Instance.SendMap(player.Key, HaulerMap.Pack(near));
		}
	}

	/// <summary>
	/// Throttled to TickSeconds per post, and skipped when the post has no identity. forward is
	/// decided once per tick, so all records forward together and the timer resets only once.
	/// </summary>
	void Tick(ZDO post, float now)
	{
		if (!tracks.TryGetValue(post.m_uid, out var track)) { track = new Track(); tracks[post.m_uid] = track; }
		if (now < track.NextTick || !FarmStorage.Identity(post, "fenvelor.hauler.post.v1", out var identity)) return;
		track.NextTick = now + TickSeconds;
		if (track.Records == null || now - track.RecordsAt > RecordsSeconds)
		{
			track.Records = HaulerRecord.Slots(post).Where(r => r != null).Select(r => r.m_uid).ToArray();
			track.RecordsAt = now;
		}
		var forward = now - track.Forwarded >= ForwardSeconds;
		var served = new List<Entry>();
		foreach (var link in track.Records)
		{
			var owner = ZDOMan.instance.GetZDO(link);
			var s = HaulerRecord.Read(owner);
			// Dropping the record from called removes its worker from the next map report.
			if (owner == null || s == null || !s.Living) { called.Remove(link); continue; }
			var worker = HaulerRecord.Worker(owner, s);
			if (worker == null) { called.Remove(link); continue; }
			served.Add(new Entry { Record = owner, Worker = worker, State = s });
			// A mustering worker's entry is refreshed every tick with the worker's current
			// position, which keeps it from aging out of the map.
			if (s.Mustering) called[link] = new Called { Worker = worker.m_uid, At = worker.GetPosition(), Relay = s.MusterAt, Seen = now };
			else called.Remove(link);
			// The owner drives; the pulse keeps the saved route from undercutting the live one.
			if (Driven(owner))
			{
				MiningActivity.Claim(owner);
				// The pulse is sent only if this server holds ownership after the claim.
				if (owner.GetOwner() == ZNet.GetUID()) HaulerNetwork.Instance.PulseRecord(owner.m_uid);
			}
			Move(post, s, worker, now);
			if (forward) Forward(post, owner, s, worker);
		}
		if (forward) track.Forwarded = now;
		Sites(post, identity, served, now);
	}

	/// <summary>A record outside every player's area is driven by the simulation.</summary>
	internal static bool Driven(ZDO record) => !SerpentActivity.PlayerArea(record.GetPosition());

	/// <summary>
	/// Steps a worker only when it is outside player areas, owned by this server and has no live
	/// instance. The first call only records a time. After that the step length is speed times the
	/// elapsed time, capped at one second: speed 4 with 0.25 s elapsed gives 1 unit.
	/// </summary>
	void Move(ZDO post, HaulerState s, ZDO worker, float now)
	{
		if (SerpentActivity.PlayerArea(worker.GetPosition()))
		{
			moved.Remove(worker.m_uid);
			flights.Remove(worker.m_uid);
			return;
		}
		MiningActivity.Claim(worker);
		if (worker.GetOwner() != ZNet.GetUID()) return;
		if (scene.HaveInstance(worker)) { moved.Remove(worker.m_uid); flights.Remove(worker.m_uid); return; }
		if (!moved.TryGetValue(worker.m_uid, out var seen)) { moved[worker.m_uid] = now; return; }
		var delta = now - seen;
		// moved is not updated here, so the elapsed time keeps growing until it reaches 0.1 s.
		if (delta < .1f) return;
		moved[worker.m_uid] = now;
		var settling = IdleGrace.Settling(worker.m_uid, HaulerSpirit.OnJob(s));
		if (!HaulerSpirit.Goal(s, post, settling, out var goal)) return;
		var graph = HaulerRange.Get(s);
		var position = worker.GetPosition();
		if (!graph.Contains(position)) return;
		var target = graph.Clamp(goal);
		if (!flights.TryGetValue(worker.m_uid, out var flight)) flights[worker.m_uid] = flight = new Flight();
		// A rebuild is triggered by a missing graph, a target that moved more than 0.1 units
		// (squared 0.01), or a new graph whose connections differ.
		if (flight.Graph == null || (flight.Target - target).sqrMagnitude > .01f || (!ReferenceEquals(flight.Graph, graph) && !graph.SameConnections(flight.Graph)))
		{
			// Only a new target or a changed graph rebuilds the route; it resumes at the worker's saved leg.
			Plan(flight.Points, graph, position, target);
			flight.Target = target;
			flight.Index = HaulerRange.Resume(flight.Points, worker.GetVec3("fenvelor.hauler.leg.v1", HaulerSpirit.NoLeg));
		}
		flight.Graph = graph;
		flight.Seen = now;
		var next = Fly(flight.Points, ref flight.Index, position, target, HaulerAttachment.Speed(post) * Mathf.Clamp(delta, 0, 1));
		// Saves the waypoint now being flown toward, which Resume reads after the next rebuild.
		if (flight.Points.Count > 0) HaulerSpirit.Leg(worker, flight.Points[Mathf.Clamp(flight.Index, 0, flight.Points.Count - 1)]);
		// Keeps the worker at least 0.38 units above the ground.
		if (ZoneSystem.instance.GetGroundHeight(next, out var ground)) next.y = Mathf.Max(next.y, ground + 0.38f);
		if (!FarmCensus.Point(next).IsValid || !graph.Contains(next) || (next - position).sqrMagnitude < 1e-6f) return;
		var direction = next - position;
		// Flattened so the rotation only turns the worker about the vertical axis.
		direction.y = 0f;
		if (direction.sqrMagnitude > .0001f) worker.SetRotation(Quaternion.LookRotation(direction, Vector3.up));
		worker.SetPosition(next);
	}

	/// <summary>Fills the points with the graph's route from one position to another, each point clamped into the graph.</summary>
	internal static void Plan(List<Vector3> points, HaulerRange.Graph area, Vector3 from, Vector3 destination)
	{
		// The list is reused between rebuilds, so its old route is cleared first.
		points.Clear();
		foreach (var point in area.Route(from, destination)) points.Add(area.Clamp(point));
	}

	/// <summary>Advances along the route by the given distance, crossing at most sixteen waypoints, and returns the position reached.</summary>
	internal static Vector3 Fly(List<Vector3> points, ref int index, Vector3 from, Vector3 destination, float distance)
	{
		var at = from;
		// For example, starting at (0,0,0) with points (3,0,0) and (3,0,4) and distance 5: the
		// first leg of 3 is crossed, Next moves on to (3,0,4), and the leftover 2 of that 4-unit
		// leg gives (3,0,2).
		for (int guard = 0; guard < 16 && distance > .0001f; guard++)
		{
			var target = Next(points, ref index, at, destination);
			var leg = Vector3.Distance(at, target);
			// A zero-length leg means the last waypoint has been reached, so the current position
			// is returned.
			if (leg < .0001f) break;
			if (leg <= distance) { at = target; distance -= leg; continue; }
			return at + (target - at) * (distance / leg);
		}
		return at;
	}

	internal static Vector3 Next(List<Vector3> points, ref int index, Vector3 from, Vector3 destination)
	{
		// With no route, the worker heads straight for the destination.
		if (points.Count == 0) return destination;
		index = Mathf.Clamp(index, 0, points.Count - 1);
		while (index < points.Count - 1 && (from - points[index]).sqrMagnitude < .6f * .6f) index++;
		return points[index];
	}

	void Forward(ZDO post, ZDO record, HaulerState s, ZDO worker)
	{
		// Gathers the owners of the worker, the record, and either the pending chest (during
		// Transfer) or the linked chest.
		var owners = new HashSet<long> { worker.GetOwner(), record.GetOwner() };
		var pending = Resolve(s.Phase == HaulerState.Step.Transfer ? s.PendingChest : s.Link);
		if (pending != null) owners.Add(pending.GetOwner());
		List<ZDO> grounds = null;
		foreach (var peer in owners)
		{
			// Zero owners and this server itself are skipped.
			if (peer == 0 || peer == ZNet.GetUID()) continue;
			var other = world.GetPeer(peer);
			if (other == null || !other.IsReady()) continue;
			var at = other.GetRefPos();
			Send(peer, at, record);
			Send(peer, at, post);
			// Every shrine of the web, not just the record's own.
			foreach (var node in HaulerRange.Get(s).Nodes) if (node.Zdo != null && node.Zdo.IsValid()) Send(peer, at, node.Zdo);
			// Built lazily, once per call, from the ZDOs at both ends of every route.
			grounds ??= s.Routes.SelectMany(r => new[] { r.From, r.To }).Where(l => l != null).Select(Resolve).Where(z => z != null).ToList();
			foreach (var ground in grounds) Send(peer, at, ground);
		}
	}

	/// <summary>
	/// Only ZDOs outside the peer's active area around its reference position are force-sent.
	/// </summary>
	static void Send(long peer, Vector3 at, ZDO z) { if (z != null && z.IsValid() && !ZNetScene.InActiveArea(z.GetPosition(), at)) ZDOMan.instance.ForceSendZDO(peer, z.m_uid); }

	void Sites(ZDO post, Guid identity, List<Entry> entries, float now)
	{
		var wanted = new HashSet<ZDOID>();
		foreach (var entry in entries)
		{
			var s = entry.State;
			// The chest a worker serves is its pending chest during Transfer and its link during
			// Probe or Approach; in any other phase it serves none.
			var subject = Resolve(s.Phase == HaulerState.Step.Transfer ? s.PendingChest : (s.Phase == HaulerState.Step.Probe || s.Phase == HaulerState.Step.Approach ? s.Link : null));
			if (subject != null && wanted.Add(subject.m_uid)) Lease(post, identity, subject, now);
		}
		// Any site of this post that no worker wants now is dropped straight away, without waiting
		// for SiteSeconds.
		foreach (var stale in sites.Values.Where(x => x.Post == identity && !wanted.Contains(x.Subject)).ToArray()) Drop(stale);
	}

	/// <summary>
	/// Matches a chest within 2 units of the link's position, by its stored identity and prefab.
	/// </summary>
	internal static ZDO Resolve(FarmStorageState.Link link) => link == null ? null : FarmStorage.Find(link.Position, 2f, "fenvelor.storage.identity.v1", link.Chest, link.Prefab);

	void Lease(ZDO post, Guid identity, ZDO chest, float now)
	{
		var key = SiteKey(identity, chest.m_uid);
		sites.TryGetValue(key, out var site);
		// A chest inside a player's area gets no lease, and any existing lease on it is dropped.
		if (!chest.IsValid() || SerpentActivity.PlayerArea(chest.GetPosition()))
		{
			if (site != null) Drop(site);
			return;
		}
		if (site == null) sites[key] = site = new Site { Key = key, Post = identity, Subject = chest.m_uid };
		if (now - site.Scanned > ProtectionSeconds) Scan(site, chest, post, now);
		site.Touched = now;
		var anchors = new List<ZDO> { chest };
		anchors.AddRange(site.Objects);
		// Called on every lease, with the chest and its ward objects as anchors.
		SerpentActivity.Instance.Acquire(key, chest.m_uid, chest.GetPosition(), anchors, false, site.Sectors, true);
	}

	void Drop(Site site)
	{
		SerpentActivity.Instance?.Settle(site.Key);
		sites.Remove(site.Key);
	}

	void Scan(Site site, ZDO chest, ZDO post, float now)
	{
		site.Objects.Clear();
		site.Sectors.Clear();
		site.Scanned = now;
		// Seeded with the chest, so the chest itself is never listed, and each object is added at
		// most once across both census points.
		var seen = new HashSet<ZDOID> { chest.m_uid };
		foreach (var point in new[] { chest.GetPosition(), post.GetPosition() }) Census(point, WardReach, z =>
		{
			float radius = WardRadius(z.GetPrefab());
			// An object counts when it lies within its own ward radius plus 1 of the point: radius
			// 10 at 10.8 units counts, at 11.5 it does not.
			if (radius <= 0f || Vector3.Distance(z.GetPosition(), point) > radius + 1f || site.Objects.Count >= MaxSiteObjects || !seen.Add(z.m_uid)) return;
			site.Objects.Add(z);
		});
		// Only the chest's own zone is listed in Sectors.
		site.Sectors.Add(ZoneSystem.GetZone(chest.GetPosition()));
	}

	/// <summary>Visits every valid object in the sectors covering a centre's reach, using MiningActivity's sector cover, and stops after a million objects.</summary>
	static void Census(Vector3 center, float reach, Action<ZDO> visit)
	{
		var instance = ZDOMan.instance;
		if (instance?.m_objectsBySector == null) return;
		int seen = 0;
		var held = new HashSet<uint>();
		foreach (var edge in MiningActivity.Covering(center, reach))
		{
			var sector = ZoneSystem.SectorToIndex(edge.x, edge.y).Sector;
			// Sector 0, indices past the table and sectors already visited are skipped.
			if (sector == 0 || sector >= instance.m_objectsBySector.Length || !held.Add(sector)) continue;
			var objects = instance.m_objectsBySector[(int)sector];
			if (objects == null) continue;
			seen += objects.Count;
			// The limit is checked before the sector that crosses it is visited.
			if (seen > 1000000) return;
			foreach (var z in objects) if (z != null && z.IsValid()) visit(z);
		}
	}

	float WardRadius(int prefab)
	{
		if (wardRadii.TryGetValue(prefab, out var radius)) return radius;
		// The whole cache is dropped once it reaches 4096 entries.
		if (wardRadii.Count >= 4096) wardRadii.Clear();
		var area = scene ? scene.GetPrefab(prefab)?.GetComponent<PrivateArea>() : null;
		// Prefabs without a PrivateArea, or a missing scene, cache 0 so they are not looked up
		// again.
		return wardRadii[prefab] = area ? area.m_radius : 0f;
	}

	/// <summary>Tells the interaction whether the chest's surroundings are still waking or loading.</summary>
	internal static bool Waking(FarmStorageState.Link link, out string status)
	{
		status = null;
		// Outside a ready server, and for chests inside a player's area, this reports false with
		// no status.
		if (link == null || !Instance || !ZNet.instance || !ZNet.instance.IsServer() || !ZNetScene.instance || !SerpentActivity.Instance) return false;
		var chest = Resolve(link);
		if (chest == null || !chest.IsValid() || SerpentActivity.PlayerArea(chest.GetPosition())) return false;
		Site site = null;
		// Sites are keyed by post and chest together, so they are searched by chest, and the first
		// match is used.
		foreach (var candidate in Instance.sites.Values) if (candidate.Subject == chest.m_uid) { site = candidate; break; }
		// With no site leased yet, the status is WakingStatus and the call returns true.
		if (site == null) { status = HaulerActivity.WakingStatus; return true; }
		// Ready is about the site's captains alone, so the chest itself still has to be waited for.
		if (!SerpentActivity.Instance.Ready(site.Key) || !ZNetScene.instance.HaveInstance(chest) || chest.GetOwner() != ZNet.GetUID()) { status = HaulerActivity.LoadingStatus; return true; }
		return false;
	}

	sealed class Request { internal Vector3 At; internal ZDOID Relay; internal float Until, NextTry; internal long Peer; internal long Player; internal ZDOID Character; }
	/// <summary>
	/// RecordsAt starts at negative infinity so the first tick loads the record list.
	/// </summary>
	sealed class Track { internal ZDOID[] Records; internal float NextTick, Forwarded, RecordsAt = float.NegativeInfinity; }
	/// <summary>
	/// Scanned starts at negative infinity so the first lease always scans for ward objects.
	/// </summary>
	internal sealed class Site { internal Guid Key, Post; internal ZDOID Subject; internal float Touched, Scanned = float.NegativeInfinity; internal readonly List<ZDO> Objects = new(); internal readonly HashSet<Vector2s> Sectors = new(); }
	/// <summary>
	/// At is the worker's last position, and Relay is the muster point it is gathering at.
	/// </summary>
	sealed class Called { internal ZDOID Worker; internal Vector3 At, Relay; internal float Seen; }
	sealed class Entry { internal ZDO Record, Worker; internal HaulerState State; }
	/// <summary>
	/// Index is the current waypoint in Points, and Points is reused across rebuilds.
	/// </summary>
	sealed class Flight { internal Vector3 Target; internal HaulerRange.Graph Graph; internal int Index; internal float Seen; internal readonly List<Vector3> Points = new(); }
}
