/*
 * Adds the rbsink console command. It picks the closest Leviathan within 60 m whose object
 * MiningVein.IsPrefab accepts and calls its Leave method through a MethodInfo found once at type
 * initialisation. Run stops early when the method is missing, no vein is in range, the vein's
 * network view is invalid or its ZDO already reads s_dead. After Leave is invoked, s_dead is read
 * again to choose the message.
 */
using System;
using System.Reflection;
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>
    /// A development shortcut: 'rbsink' makes the nearest flametal vein within
    /// range start the game's own dive.
    ///
    /// Leviathan.Leave is the game's own method for this and is looked up by
    /// reflection. The command claims ownership of the vein first and reports
    /// whether the dive actually started.
    /// </summary>
    internal static class DevMiningCommands
    {
        internal const float SinkRange = 60f;

        /// <summary>
        /// Uses full 3D squared distance. The score starts at 60 squared and the comparison is
        /// strict, so a vein exactly 60 m away is not chosen; null means none is in range.
        /// </summary>
        internal static Leviathan Nearest(Vector3 from)
        {
            Leviathan best = null;
            float score = SinkRange * SinkRange;
            foreach (Leviathan leviathan in UnityEngine.Object.FindObjectsByType<Leviathan>(FindObjectsSortMode.None))
            {
                if (!leviathan || !Fenvelor.Mining.MiningVein.IsPrefab(leviathan.gameObject))
                    continue;
                float distance = (leviathan.transform.position - from).sqrMagnitude;
                if (distance < score)
                {
                    best = leviathan;
                    score = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Searches both public and non-public instance methods; a null result makes rbsink report
        /// the game version as unsupported.
        /// </summary>
        private static readonly MethodInfo Leave = typeof(Leviathan)
            .GetMethod("Leave", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

        private static string Round(float value)
        {
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        private static void Report(Terminal context, string message)
        {
            context?.AddString(message);
            Jotunn.Logger.LogInfo(message);
        }

        internal class SinkCommand : ConsoleCommand
        {
            public override string Name => "rbsink";
            public override string Help => "Make the nearest Lavaiathan flametal vein within " + Round(SinkRange) + " m start its dive now (the game's own dive).";
            public override bool IsCheat => true;
            public override bool IsNetwork => false;

            public override void Run(string[] args, Terminal context)
            {
                // Report accepts a null terminal, so output needs no check here.
                Terminal output = context ?? Console.instance;
                Player player = Player.m_localPlayer;
                if (!player)
                {
                    Report(output, "rbsink: no local player yet. Load a world first.");
                    return;
                }
                if (Leave == null)
                {
                    Report(output, "rbsink: the game's Leviathan.Leave was not found; this game version is not supported.");
                    return;
                }
                Leviathan vein = Nearest(player.transform.position);
                if (!vein)
                {
                    Report(output, "rbsink: no Lavaiathan vein within " + Round(SinkRange) + " m.");
                    return;
                }
                ZNetView view = vein.GetComponent<ZNetView>();
                if (!view || !view.IsValid())
                {
                    Report(output, "rbsink: the vein has no network state yet; try again.");
                    return;
                }
                // A vein whose ZDO already has s_dead set is not sent on a second dive.
                if (view.GetZDO().GetBool(ZDOVars.s_dead, false))
                {
                    Report(output, "rbsink: that vein is already diving.");
                    return;
                }
                if (!view.IsOwner())
                    view.ClaimOwnership();
                Leave.Invoke(vein, null);

                float distance = Vector3.Distance(player.transform.position, vein.transform.position);
                // The s_dead value read after Leave decides the message; if it is still false, the
                // vein is reported as owned by another player.
                Report(output, view.GetZDO().GetBool(ZDOVars.s_dead, false)
                    ? "rbsink: the vein " + Round(distance) + " m away started its dive."
                    : "rbsink: the vein did not start its dive (another player still owns it).");
            }
        }
    }
}
