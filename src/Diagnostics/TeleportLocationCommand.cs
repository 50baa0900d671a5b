using System;

using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace Fenvelor.Diagnostics;

/// <summary>
/// Teleports to just outside the nearest location of its kind in this world's locations. Console-only and
/// marked IsCheat.
/// </summary>
internal abstract class TeleportLocationCommand : ConsoleCommand
{
	/// <summary>How far up to stand above the ground.</summary>
	private const float LandingHeight = 1.5f;
	/// <summary>Already there.</summary>
	private const float Here = 40f;

	/// <summary>Which locations count as this command's: those whose prefab name starts with it.</summary>
	protected abstract string Prefix { get; }
	/// <summary>For the messages only.</summary>
	protected abstract string Label { get; }
	/// <summary>How far out to stand from the location's own position.</summary>
	protected abstract float Outside { get; }

	public override string Help => "Teleport just outside the nearest " + Label + ".";
	public override bool IsCheat => true;
	public override bool IsNetwork => false;

	public override void Run(string[] args, Terminal context)
	{
		// Falls back to the console when no terminal is passed. With neither, it returns with no
		// message and no log entry.
		Terminal terminal = context ?? Console.instance;
		if(!terminal)
		{
			return;
		}
		Player player = Player.m_localPlayer;
		if(!player)
		{
			Report(terminal, Name + ": no local player yet. Load a world first.");
			return;
		}
		ZoneSystem zone = ZoneSystem.instance;
		WorldGenerator generator = WorldGenerator.instance;
		if(!zone || generator == null)
		{
			Report(terminal, Name + ": world is still loading.");
			return;
		}

		Vector3 mine = player.transform.position;
		Vector2 mineXz = new(mine.x, mine.z);
		bool found = false;
		Vector3 nearest = Vector3.zero;
		// Starting at MaxValue guarantees the first matching location becomes the nearest.
		float away = float.MaxValue;
		int matching = 0;
		foreach(ZoneSystem.LocationInstance candidate in zone.m_locationInstances.Values)
		{
			ZoneSystem.LocationInstance instance = candidate;
			// Ordinal prefix test: "Crypt" matches names beginning "Crypt" but not "SunkenCrypt",
			// which starts differently.
			if(instance.m_location == null || instance.m_location.m_prefabName == null || !instance.m_location.m_prefabName.StartsWith(Prefix, StringComparison.Ordinal))
			{
				continue;
			}
			++matching;
			// Horizontal distance only; height differences are ignored.
			float d = Vector2.Distance(mineXz, new Vector2(instance.m_position.x, instance.m_position.z));
			if(d < away)
			{
				away = d;
				nearest = instance.m_position;
				found = true;
			}
		}
		if(!found)
		{
			Report(terminal, Name + ": no " + Label + " in this world's locations (on a client they are known only to the server).");
			return;
		}
		if(away < Here)
		{
			Report(terminal, Name + ": you are already at the nearest " + Label + ".");
			return;
		}

		// Standing outside the location's own position, on the player's side, so nothing about the landing
		// depends on the module's rotation.
		Vector2 outward = new Vector2(mine.x - nearest.x, mine.z - nearest.z).normalized;
		// Here the player is at least 40 m away, so outward is a real unit vector. Crypt at (100,
		// 0), player at (100, -50): landing at (100, -12).
		Vector2 landing = new Vector2(nearest.x, nearest.z) + outward * Outside;
		// Takes the highest of terrain, the location's own height and the water level, so the
		// landing is never below any of them.
		float groundY = Mathf.Max(generator.GetHeight(landing.x, landing.y), nearest.y, zone.m_waterLevel);
		Vector3 spot = new(landing.x, groundY + LandingHeight, landing.y);
		// Flat look vector, so the player faces the location level. It is never zero because
		// Outside is positive.
		Quaternion facing = Quaternion.LookRotation(new Vector3(nearest.x - spot.x, 0, nearest.z - spot.z));
		if(!player.TeleportTo(spot, facing, true))
		{
			Report(terminal, Name + ": the game refused the teleport (one is already running, or the 2 s cooldown). Try again.");
			return;
		}
		// Invariant culture keeps the separators in distances and coordinates the same on every
		// system.
		Report(terminal, Name + ": nearest " + Label + " (of " + matching + ") is " + away.ToString("#,0", CultureInfo.InvariantCulture) + " m away at " + nearest.x.ToString("0", CultureInfo.InvariantCulture) + ", " + nearest.z.ToString("0", CultureInfo.InvariantCulture) + ". Teleporting just outside it.");
	}

	private static void Report(Terminal context, string message)
	{
		context?.AddString(message);
		Jotunn.Logger.LogInfo(message);
	}
}

internal class TeleportCryptCommand : TeleportLocationCommand
{
	public override string Name => "rbcrypt";
	protected override string Prefix => "SunkenCrypt";
	protected override string Label => "sunken crypt";
	protected override float Outside => 12f;
}

internal class TeleportBurialCommand : TeleportLocationCommand
{
	public override string Name => "rbburial";
	protected override string Prefix => "Crypt";
	protected override string Label => "burial chamber";
	protected override float Outside => 16f;
}
