using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>
    /// Start one of the game's random events by its <b>prefab name</b>, on the nearest Hearthguard
    /// shrine or on you.
    ///
    /// <c>rbraid</c>                          a raid this world has unlocked
    /// <c>rbraid foresters</c>                name part of one; if several match it lists them instead
    /// <c>rbraid list</c>                     every enabled raid
    /// <c>rbraid stop</c>                     end the current raid
    ///
    /// From a game client the command goes to the server over one RPC of a name and a position,
    /// behind the server's admin list and its dev-commands setting, and the answer comes back
    /// as text.
    /// </summary>
    internal class RaidCommand : ConsoleCommand
    {
        public override string Name => "rbraid";

        public override string Help =>
            "[name | list | stop] Start a raid on the nearest Hearthguard shrine within " +
            DevRaid.ShrineReach + " m, or on you: a name from 'rbraid list' (part of one is enough), or nothing " +
            "for one this world's bosses allow. 'rbraid stop' ends it.";

        public override bool IsCheat => true;

        public override bool IsNetwork => false;

        /// <summary>
        /// What TAB completes: list, stop and the name of every enabled event.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            var options = new List<string> { "list", "stop" };
            var system = RandEventSystem.instance;
            // The event system exists only once a world is loaded. Before that, TAB offers only
            // list and stop.
            if (system)
                options.AddRange(DevRaid.Events(system).Select(e => e.m_name));
            return options;
        }

        public override void Run(string[] args, Terminal context)
        {
            var terminal = context ?? Console.instance;
            var player = Player.m_localPlayer;
            if (!player || !ZNet.instance)
            {
                DevRaid.Report(terminal, "rbraid: no local player yet. Load a world first.");
                return;
            }

            var query = args == null ? "" : string.Join(" ", args).Trim();
            var at = player.transform.position;
            // A host or single-player game is the server itself, so it runs directly. A client
            // goes over the RPC and gets its answer later.
            if (ZNet.instance.IsServer())
            {
                DevRaid.Report(terminal, DevRaid.Run(query, at));
                return;
            }

            DevRaid.Report(terminal, DevRaidNetwork.Ask(query, at) ? "rbraid: asked the server."
                : "rbraid: not connected to the server yet.");
        }
    }

    internal static class DevRaid
    {
        /// <summary>
        /// How far from the player a Hearthguard shrine may be to host a dev-started raid.
        /// </summary>
        internal const float ShrineReach = 80f;

        /// <summary>
        /// The loaded system's enabled, named events. The query matches a <b>prefab name</b> and
        /// nothing else.
        /// </summary>
        internal static IEnumerable<RandomEvent> Events(RandEventSystem system) =>
            system.m_events.Where(e => e != null && e.m_enabled && !string.IsNullOrEmpty(e.m_name));

        /// <summary>
        /// Lists, stops or swaps the current raid for a named or random unlocked one, on the server,
        /// placed on the nearest Hearthguard shrine within reach or on the given point.
        /// </summary>
        internal static string Run(string query, Vector3 at)
        {
            var system = RandEventSystem.instance;
            var zones = ZoneSystem.instance;
            if (!system || !zones) return "rbraid: the world is still loading.";

            var events = Events(system).ToList();
            var current = system.GetCurrentRandomEvent();
            Func<string, bool> has = zones.GetGlobalKey;
            var asked = (query ?? "").Trim();
            // "list" and "stop" are checked before any name matching, so these two words never
            // start an event.
            if (string.Equals(asked, "list", StringComparison.OrdinalIgnoreCase)) return List(events, current, has);
            if (string.Equals(asked, "stop", StringComparison.OrdinalIgnoreCase))
            {
                // The current event is captured before the reset so its name can still be
                // reported.
                if (current == null) return "rbraid: no raid is on.";
                system.ResetRandomEvent();
                return "rbraid: stopped " + current.m_name + ".";
            }

            RandomEvent chosen;
            if (asked.Length == 0)
            {
                // A random one comes from the ones this world has unlocked; naming one checks no gate.
                var unlocked = events.Where(e => e.m_random && Unlocked(e, has)).ToList();
                if (unlocked.Count == 0) return "rbraid: this world has no raid unlocked yet (each needs a boss killed). Name one instead: rbraid list.";
                // Unity's integer Range excludes its maximum, so every index from 0 to Count-1 can
                // be drawn.
                chosen = unlocked[UnityEngine.Random.Range(0, unlocked.Count)];
            }
            else
            {
                var names = events.Select(e => e.m_name).ToList();
                var found = Match(names, asked);
                if (found.Count == 0) return "rbraid: no raid is called '" + asked + "'. rbraid list shows them.";
                if (found.Count > 1) return "rbraid: '" + asked + "' could be " + string.Join(", ", found) + ".";
                // Match returns names exactly as stored, so this lookup always finds the event.
                chosen = events.First(e => e.m_name == found[0]);
            }

            // The raid goes on a Hearthguard shrine when one is near, or on you when none is.
            var shrines = new List<ZDO>();
            // Shrines are found by the stable hash of their prefab name, which is the same on
            // every peer. ZDOs that are null or no longer valid are filtered out below.
            FarmCensus.CollectPrefab(at, ShrineReach, StringExtensionMethods.GetStableHashCode("Fenvelor_GuardPost"), shrines);
            var centre = Centre(at, shrines.Where(z => z != null && z.IsValid()).Select(z => z.GetPosition()), ShrineReach,
                                                out var onShrine, out var distance);
            // Setting an event by name replaces any running one, and the answer reports it as
            // "replaced".
            system.SetRandomEventByName(chosen.m_name, centre);

            return "rbraid: " + (current != null ? "replaced " + current.m_name + ", " : "") +
                   "started " + chosen.m_name +
                   Says(chosen) + (onShrine
                       ? " on the Hearthguard shrine " + Metres(distance) + " from you"
                       : " on you (no Hearthguard shrine within " + Metres(DevRaid.ShrineReach) + ")") +
                   ". Its area reaches " + Metres(chosen.m_eventRange) + " from there; " +
                   "it runs " + Duration(chosen.m_duration) + " while a player is inside it" +
                   (Unlocked(chosen, has) ? "" : "; this world hasn't unlocked it, so it would not come by itself") + ".";
        }

        private static string List(List<RandomEvent> events, RandomEvent current, Func<string, bool> has)
        {
            var lines = events.Select(e =>
                (Unlocked(e, has) ? "* " : "  ") + e.m_name + Says(e) +
                (e.m_requiredGlobalKeys.Count > 0 ? ", needs " + string.Join(" + ", e.m_requiredGlobalKeys) : "") +
                (e.m_notRequiredGlobalKeys.Count > 0 ? ", ends with " + string.Join(" or ", e.m_notRequiredGlobalKeys) : "") +
                (e.m_random ? "" : ", never random"));
            return "rbraid: " + events.Count + " raids, * = unlocked in this world" +
                   (current != null ? "; on now: " + current.m_name : "") + "\n" + string.Join("\n", lines);
        }

        /// <summary>
        /// Exact by prefab name, else every name that <b>contains</b> the query, so the caller
        /// lists the ambiguous ones rather than guessing.
        /// </summary>
        internal static List<string> Match(IList<string> names, string query)
        {
            var q = (query ?? "").Trim();
            if (q.Length == 0 || names == null) return new List<string>();
            // An exact match wins even when other names also contain the query, so a name that is
            // a substring of another can still be picked alone.
            var exact = names.FirstOrDefault(n => string.Equals(n, q, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return new List<string> { exact };
            // Distinct collapses duplicate names so an ambiguity list never repeats a name.
            return names.Where(n => n != null && n.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).Distinct().ToList();
        }

        /// <summary>
        /// Every required key is present and no not-required key is present.
        /// </summary>
        private static bool Unlocked(RandomEvent e, Func<string, bool> has)
        {
            return Unlocked(e.m_requiredGlobalKeys, e.m_notRequiredGlobalKeys, has);
        }

        internal static bool Unlocked(IEnumerable<string> required, IEnumerable<string> notRequired, Func<string, bool> has)
        {
            // Null lists count as empty, and null or empty keys are ignored in both lists. An
            // event with no keys is therefore always unlocked.
            return (required ?? Enumerable.Empty<string>()).All(k => string.IsNullOrEmpty(k) || has(k))
                && !(notRequired ?? Enumerable.Empty<string>()).Any(k => !string.IsNullOrEmpty(k) && has(k));
        }

        /// <summary>
        /// The nearest of the given points within the shrine reach, or the origin when there is
        /// none. <c>onShrine</c> tells the caller which.
        /// </summary>
        internal static Vector3 Centre(Vector3 at, IEnumerable<Vector3> shrines, float reach,
                                       out bool onShrine, out float distance)
        {
            onShrine = false;
            distance = 0f;
            var centre = at;
            // Distances are compared squared in the horizontal plane only, ignoring height. With a
            // reach of 80 the bound is 6400, and a shrine 30 m east and 40 m north gives 2500,
            // which is 50 m.
            var best = reach * reach;
            foreach (var point in shrines ?? Enumerable.Empty<Vector3>())
            {
                var dx = point.x - at.x;
                var dz = point.z - at.z;
                var d2 = dx * dx + dz * dz;
                // A point exactly at the reach is accepted when no shrine has been found yet.
                // Among equally near shrines, the first one found is kept.
                if (d2 > best || (onShrine && d2 == best)) continue;
                centre = point;
                best = d2;
                onShrine = true;
            }
            if (onShrine) distance = Mathf.Sqrt(best);
            return centre;
        }

        private static string Says(RandomEvent e)
        {
            return string.IsNullOrEmpty(e.m_startMessage) ? "" : " (\"" + e.m_startMessage + "\")";
        }

        private static string Metres(float value)
        {
            return value.ToString("0", CultureInfo.InvariantCulture) + " m";
        }

        private static string Duration(float seconds)
        {
            // Zero or less means no limit. From 60 s up the value is shown in minutes, so 90 gives
            // "1.5 min" and 45 gives "45 s".
            return seconds <= 0f ? "until stopped" : seconds >= 60f ? (seconds / 60f).ToString("0.#", CultureInfo.InvariantCulture) + " min" : seconds.ToString("0", CultureInfo.InvariantCulture) + " s";
        }

        internal static void Report(Terminal context, string message)
        {
            // The message is localized before printing, so game tokens inside an event's text show
            // in the reader's language. Text received from the server is localized again on the
            // client.
            if (Localization.instance != null) message = Localization.instance.Localize(message);
            context?.AddString(message);
            Jotunn.Logger.LogInfo(message);
        }
    }

    /// <summary>
    /// The network half: one RPC carrying a package, registered on every ready peer and
    /// unregistered when the peer goes. A client sends its query and position to the server;
    /// the server answers with text that the client prints.
    /// </summary>
    internal sealed class DevRaidNetwork : MonoBehaviour
    {
        /// <summary>
        /// Both ends must use this exact name. If only one side changes it, that side's requests or
        /// answers are never handled.
        /// </summary>
        private const string RpcName = "Fenvelor.DevRaid.v1";
        /// <summary>
        /// The longest query sent or accepted, and the longest answer sent or printed.
        /// </summary>
        internal const int MaxQuery = 64;
        /// <summary>
        /// The server cuts answers to this length because the client drops any longer answer
        /// instead of printing it.
        /// </summary>
        internal const int MaxAnswer = 8 * 1024;

        private static DevRaidNetwork instance;
        private readonly HashSet<ZRpc> peers = new HashSet<ZRpc>();
        private ZNet world;
        private float nextConnections;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            foreach (var rpc in peers) rpc.Unregister(DevRaidNetwork.RpcName);
            peers.Clear();
            if (instance == this) instance = null;
        }

        private void Update()
        {
            // A different ZNet means a new session, so the old peer set no longer describes live
            // connections.
            if (world != ZNet.instance)
            {
                peers.Clear();
                world = ZNet.instance;
            }
            if (!world || Time.unscaledTime < nextConnections) return;
            // Unscaled time keeps the polling going while the game is paused or time is slowed.
            nextConnections = Time.unscaledTime + 0.25f;

            var live = new HashSet<ZRpc>();
            foreach (var peer in world.GetPeers().Where(p => p.IsReady()))
            {
                live.Add(peer.m_rpc);
                // HashSet.Add is false for a peer already known, so each connection registers the
                // handler only once.
                if (peers.Add(peer.m_rpc)) peer.m_rpc.Register<ZPackage>(DevRaidNetwork.RpcName, Receive);
            }
            // ToArray copies the stale peers first, because removing from the set while
            // enumerating it would throw.
            foreach (var rpc in peers.Where(rpc => !live.Contains(rpc)).ToArray())
            {
                rpc.Unregister(DevRaidNetwork.RpcName);
                peers.Remove(rpc);
            }
        }

        /// <summary>
        /// Ask the connected server to start the raid: false while not connected, so the caller
        /// can say something true ("connected" must mean exactly what it says).
        /// </summary>
        internal static bool Ask(string query, Vector3 at)
        {
            var world = ZNet.instance;
            var rpc = world ? world.GetServerPeer()?.m_rpc : null;
            // The server peer must be in the registered set, because invoking before the handler
            // is registered on that connection would not be handled.
            if (!instance || rpc == null || !instance.peers.Contains(rpc) || !rpc.IsConnected()) return false;

            query = query ?? "";
            // The query is cut to the limit so the server's own length check does not turn it
            // away.
            if (query.Length > DevRaidNetwork.MaxQuery) query = query.Substring(0, DevRaidNetwork.MaxQuery);

            var package = new ZPackage();
            package.Write(query);
            package.Write(at);
            rpc.Invoke(DevRaidNetwork.RpcName, package);
            return true;
        }

        private void Receive(ZRpc sender, ZPackage p)
        {
            if (!world || world != ZNet.instance || sender == null || p == null) return;
            try
            {
                if (!world.IsServer())
                {
                    // Only our server may write into a client's console: a stale peer's reply
                    // is dropped, not printed.
                    if (world.GetServerPeer()?.m_rpc != sender) return;
                    var text = p.ReadString();
                    if (text.Length <= DevRaidNetwork.MaxAnswer) DevRaid.Report(Console.instance, text);
                    return;
                }

                // The request is read before the peer is checked; a malformed one throws and is dropped below.
                var query = p.ReadString();
                var at = p.ReadVector3();
                var peer = world.GetPeers().FirstOrDefault(x => x.m_rpc == sender);
                if (peer == null || !peer.IsReady()) return;

                string answer;
                // Checks run in this order: the server's setting, then the admin list, then the
                // request's own contents. Only a request that passes all three starts anything.
                if (!DevConsole.Enabled) answer = "rbraid: the server's Fenvelor dev commands are off (EnableDevCommands in its config).";
                else if (!world.IsAdmin(sender.GetSocket().GetHostName())) answer = "rbraid: you are not on this server's admin list.";
                else if (query.Length > DevRaidNetwork.MaxQuery || !FarmCensus.Point(at).IsValid) answer = "rbraid: the request could not be read.";
                else
                {
                    answer = DevRaid.Run(query, at);
                    // Logged on the server so its log records who started what.
                    Jotunn.Logger.LogInfo("rbraid from " + peer.m_playerName + ": " + answer);
                }
                // The answer is cut to the limit before sending so the client's length check
                // accepts it.
                if (answer.Length > DevRaidNetwork.MaxAnswer) answer = answer.Substring(0, DevRaidNetwork.MaxAnswer);

                var reply = new ZPackage();
                reply.Write(answer);
                sender.Invoke(DevRaidNetwork.RpcName, reply);
            }
            catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is InvalidDataException)
            {
                // Malformed traffic from a connected client is theirs, not ours.
            }
        }
    }
}
