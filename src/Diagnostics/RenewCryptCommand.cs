/*
 * The rbrenew console command works on the sunken crypt nearest the local player and is allowed
 * only on the server. It finds the nearest crypt location by horizontal distance and takes the
 * zone that contains it. With "force", MiningRenewal.Renew rebuilds the piles straight away.
 * Otherwise, the crypt's first layout from MiningRenewal.Spots is compared with the objects
 * standing there now, and the piles are counted as on their spot, broken, empty or off any spot.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Fenvelor.Mining;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>
    /// Shows how the nearest sunken crypt's piles sit against the layout it first spawned with, or with 'force' renews it at once.
    /// A crypt whose layout is not known is reported, never guessed at.
    /// </summary>
    internal class RenewCryptCommand : ConsoleCommand
    {
        /// <summary>
        /// The tolerance is in metres. It is compared squared against squared distances, so the
        /// square root is never taken.
        /// </summary>
        private const float Match = 0.05f;

        public override string Name => "rbrenew";
        public override string Help => "Compare the nearest sunken crypt's piles with its first layout; 'rbrenew force' renews it without a rune.";
        public override bool IsCheat => true;
        public override bool IsNetwork => false;

        public override void Run(string[] args, Terminal context)
        {
            Terminal terminal = context ?? Console.instance;
            // With no context and no game console, there is nowhere to show the result, so the
            // command does nothing.
            if (!terminal) return;
            Player player = Player.m_localPlayer;
            if (!player || !ZoneSystem.instance || !ZNet.instance)
            {
                Report(terminal, "rbrenew: load a world first.");
                return;
            }
            // Renewal and the zone data it reads are allowed only where IsServer is true.
            if (!ZNet.instance.IsServer())
            {
                Report(terminal, "rbrenew: only the host or a single-player world can do this.");
                return;
            }

            Vector3 at = player.transform.position;
            bool found = false;
            Vector3 crypt = Vector3.zero;
            float distance = float.MaxValue;
            // Every location whose prefab name starts with "SunkenCrypt" is a candidate. The
            // nearest is chosen by distance on X and Z only, ignoring height.
            foreach (var instance in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (instance.m_location != null && instance.m_location.m_prefabName.StartsWith("SunkenCrypt"))
                {
                    float d = Utils.DistanceXZ(at, instance.m_position);
                    if (d < distance) { distance = d; crypt = instance.m_position; found = true; }
                }
            }
            if (!found)
            {
                Report(terminal, "rbrenew: no sunken crypt in this world.");
                return;
            }

            // The crypt is identified by the zone containing its position. Both branches below
            // work on that zone.
            Vector2s zone = ZoneSystem.GetZone(crypt);
            string look = "crypt " + zone.x + "," + zone.y + " (" + distance.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m away)";

            // Only the exact lowercase word "force" triggers a renewal.
            if (args.Length > 0 && args[0] == "force")
            {
                // Renew returns an error text or null, and reports counts through its out
                // parameters. MiningTargets.Forget runs whether or not an error came back.
                string error = MiningRenewal.Renew(zone, out int made, out int replaced);
                MiningTargets.Forget();
                Report(terminal, "rbrenew: " + look + ": " + (error ?? made + " piles made, " + replaced + " half-mined piles replaced.") );
                return;
            }

            // A null list means the first layout is unknown. In that case `before` holds the
            // reason, which is shown instead of guessing.
            List<MiningRenewal.Spot> spots = MiningRenewal.Spots(zone, out string before);
            if (spots == null)
            {
                Report(terminal, "rbrenew: " + look + ": layout unknown — " + before + ". Walk to the crypt so its zone loads, then try again.");
                return;
            }
            // The prefab ids used by the layout decide which standing objects count as piles.
            var placed = new HashSet<int>(spots.Select(s => s.Prefab));
            List<ZDO> standing = MiningRenewal.Standing(zone);
            // A standing object counts as whole when its prefab is in the layout and Struck is
            // false. The report counts every other standing object as broken.
            var whole = standing.Where(z => placed.Contains(z.GetPrefab()) && !MiningRenewal.Struck(z)).ToList();

            int sameSpot = 0, brokenSpot = 0, emptySpot = 0;
            var leftover = new List<ZDO>(whole);
            foreach (MiningRenewal.Spot spot in spots)
            {
                // A spot matches a whole pile of the same prefab within 0.05 m, and the match is
                // removed from the leftovers. Failing that, any standing object within 0.3 m (0.09
                // squared) makes it a broken spot. Otherwise the spot is empty.
                ZDO match = whole.FirstOrDefault(z => z.GetPrefab() == spot.Prefab && (z.GetPosition() - spot.Position).sqrMagnitude <= Match * Match);
                if (match != null) { sameSpot++; leftover.Remove(match); }
                else if (standing.Any(z => (z.GetPosition() - spot.Position).sqrMagnitude <= 0.09f)) { brokenSpot++; }
                else { emptySpot++; }
            }
            Report(terminal, "rbrenew: " + look + ": first layout " + spots.Count + " piles; now " +
                whole.Count + " whole and " + (standing.Count - whole.Count) + " broken. " +
                sameSpot + " whole piles on their spot, " + brokenSpot + " spots with a broken pile, " + emptySpot +
                " empty spots, " + leftover.Count + " whole piles on no spot" + (leftover.Count > 0 ? " (first at " + leftover[0].GetPosition().ToString("0.00") + ")." : "."));
            // An exact match needs at least one whole pile, every whole pile on a spot, and no
            // broken or empty spot. For example, 12 spots with 12 whole piles, all matched, pass
            // the check.
            if (whole.Count > 0 && leftover.Count == 0 && sameSpot == whole.Count && emptySpot + brokenSpot == 0)
            {
                Report(terminal, "rbrenew: the layout matches the crypt exactly.");
            }
        }

        private static void Report(Terminal context, string message)
        {
            context?.AddString(message);
            Jotunn.Logger.LogInfo(message);
        }
    }
}
