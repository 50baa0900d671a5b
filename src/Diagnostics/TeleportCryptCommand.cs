using System;
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace Fenvelor.Diagnostics
{
    /// <summary>
    /// Dev-only: move the local player just outside the nearest sunken crypt.
    ///
    /// The exit point is derived from the crypt's position and the terrain
    /// height at that point - no hardcoded coordinates, since the crypt's
    /// position differs between worlds.
    ///
    /// LocationInstances may not hold every location on a client, so a crypt
    /// that is not known locally is reported as absent - the command says so
    /// rather than guessing.
    /// </summary>
    internal class TeleportCryptCommand : ConsoleCommand
    {
        // Horizontal distance from the crypt to the landing point.
        private const float Outside = 12f;
        // Spawn height above terrain, so the landing is never inside anything.
        private const float LandingHeight = 1.5f;
        // Closer than this counts as already being at the crypt.
        private const float Here = 40f;

        public override string Name => "rbcrypt";
        public override string Help => "Teleport just outside the nearest sunken crypt.";
        public override bool IsCheat => true;
        public override bool IsNetwork => false;

        public override void Run(string[] args, Terminal context)
        {
            // A null context falls back to the global console. If neither exists there is nowhere
            // to report to, so the command exits without output.
            Terminal output = context ?? Console.instance;
            if (!output) return;

            var player = Player.m_localPlayer;
            if (!player)
            {
                Report(output, "rbcrypt: no local player yet. Load a world first.");
                return;
            }

            var zones = ZoneSystem.instance;
            var generator = WorldGenerator.instance;
            if (!zones || generator == null)
            {
                Report(output, "rbcrypt: world is still loading.");
                return;
            }

            Vector3 from = player.transform.position;
            Vector2 here = new Vector2(from.x, from.z);

            bool found = false;
            Vector3 crypt = Vector3.zero;
            float best = float.MaxValue;
            int sunkenInWorld = 0;

            // This is a linear scan over every known location. On a client this dictionary may
            // lack crypts the server knows, which is why "not found" is reported instead of
            // guessed.
            foreach (var instance in zones.m_locationInstances.Values)
            {
                ZoneSystem.LocationInstance inst = instance;
                if (inst.m_location == null || !inst.m_location.m_prefabName.StartsWith("SunkenCrypt"))
                    continue;

                sunkenInWorld++;
                // Distance is measured on the ground plane only, so a crypt far below the player
                // is not counted as farther away.
                float distance = Vector2.Distance(here, new Vector2(inst.m_position.x, inst.m_position.z));
                if (distance < best)
                {
                    best = distance;
                    crypt = inst.m_position;
                    found = true;
                }
            }

            if (!found)
            {
                Report(output,
                    "rbcrypt: no sunken crypt in this world's locations (on a client they are known only to the server).");
                return;
            }

            if (best < Here)
            {
                Report(output, "rbcrypt: you are already at the nearest sunken crypt.");
                return;
            }

            // Away from the crypt, along the line the player is already on.
            Vector2 away = new Vector2(from.x - crypt.x, from.z - crypt.z).normalized;
            Vector2 target = new Vector2(crypt.x, crypt.z) + away * Outside;

            // Land no lower than the terrain at the target, the crypt's own height and the sea
            // surface, so a crypt on low or flooded ground never puts the player underground or
            // underwater.
            float height = Mathf.Max(generator.GetHeight(target.x, target.y), crypt.y, zones.m_waterLevel);
            Vector3 destination = new Vector3(target.x, height + LandingHeight, target.y);
            // Face the crypt. Only x and z are used, so the view stays level whatever the height
            // difference.
            Quaternion facing = Quaternion.LookRotation(new Vector3(crypt.x - destination.x, 0f, crypt.z - destination.z));

            // If TeleportTo returns false nothing has moved, so the success report below is
            // skipped.
            if (!player.TeleportTo(destination, facing, true))
            {
                Report(output, "rbcrypt: the game refused the teleport (one is already running, or the 2 s cooldown). Try again.");
                return;
            }

            Report(output,
                "rbcrypt: nearest sunken crypt (of " + sunkenInWorld.ToString() + ") is "
                + best.ToString("#,0", CultureInfo.InvariantCulture) + " m away at "
                + crypt.x.ToString("0", CultureInfo.InvariantCulture) + ", "
                + crypt.z.ToString("0", CultureInfo.InvariantCulture) + ". Teleporting just outside it.");
        }

        private static void Report(Terminal context, string message)
        {
            context?.AddString(message);
            Jotunn.Logger.LogInfo(message);
        }
    }
}
