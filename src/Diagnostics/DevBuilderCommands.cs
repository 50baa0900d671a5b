/*
 * Two read-only cheat console commands that report on the plans around the local player. Both
 * commands first need a local player, then parse an optional radius through Radius. Each keeps
 * only the objects within that distance and sends every line to the terminal and the log through
 * Report. SupportCommand sets PlanSupport.Measure beside the game's own GetSupport for each piece,
 * then prints the largest gaps. PlansCommand lists the loaded BuildPlan objects from lowest to
 * highest, with each plan's support, whether it stands and its explanation text with tags removed.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Text.RegularExpressions;

using Jotunn.Entities;
using Fenvelor.Building;
using UnityEngine;

namespace Fenvelor.Diagnostics;

internal static class DevBuilderCommands
{
	private const float DefaultRadius = 30f;
	private const float MinRadius = 2f;
	private const float MaxRadius = 100f;
	private const float Tolerance = 0.5f;

	/// <summary>
	/// Reports and returns false on a bad radius; no argument gives 30. Parsing uses the invariant
	/// culture, so "2.5" works but "2,5" fails. The NaN test is needed because any comparison with
	/// NaN is false, so a parsed "NaN" would otherwise pass the range check; "150" is rejected as
	/// over 100.
	/// </summary>
	private static bool Radius(string[] args, Terminal terminal, string name, out float radius)
	{
		radius = DefaultRadius;
		if(args != null && args.Length > 0
			&& !float.TryParse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out radius))
		{
			Report(terminal, name + ": '" + args[0] + "' is not a radius.");
			return false;
		}
		if(float.IsNaN(radius) || radius < MinRadius || radius > MaxRadius)
		{
			Report(terminal, name + ": radius must be between " + MinRadius + " and " + MaxRadius + ".");
			return false;
		}
		return true;
	}

	/// <summary>
	/// The terminal may be null, but the text is still logged.
	/// </summary>
	private static void Report(Terminal terminal, string text)
	{
		terminal?.AddString(text);
		Jotunn.Logger.LogInfo(text);
	}

	/// <summary>
	/// The Stonelayer plans' arithmetic against the game's own, on every real piece in place. A piece within
	/// <see cref="Tolerance"/> of the game's support counts as agreeing. Reads only.
	/// </summary>
	internal class SupportCommand : ConsoleCommand
	{
		public override string Name => "rbsupport";
		public override string Help => "Compare the Stonelayer plans' support sums with the game's own on every real piece nearby. Read-only. 'rbsupport [radius]', default " + DefaultRadius + " m.";
		public override bool IsCheat => true;
		public override bool IsNetwork => false;

		public override void Run(string[] args, Terminal terminal)
		{
			Player player = Player.m_localPlayer;
			if(!player)
			{
				Report(terminal, "rbsupport: no player.");
				return;
			}
			if(!Radius(args, terminal, Name, out float radius))
			{
				return;
			}

			int compared = 0;
			int agreeing = 0;
			float worst = 0;
			List<(float difference, string text)> disagreements = [];

			foreach(WearNTear instance in WearNTear.GetAllInstances())
			{
				// Squared distances avoid a square root: a radius of 30 is compared against 900.
				if(!instance || !instance.m_nview || !instance.m_nview.IsValid() || !PlanSupport.Needs(instance)
					|| (instance.transform.position - player.transform.position).sqrMagnitude > radius * radius)
				{
					continue;
				}
				// The piece's own colliders, inactive ones included, are passed to Measure as the
				// set to ignore.
				HashSet<Collider> ignored = new(instance.GetComponentsInChildren<Collider>(true));
				float game = instance.GetSupport();
				float ours = PlanSupport.Measure(instance.transform, ignored, instance, false);
				float difference = Mathf.Abs(game - ours);
				++compared;
				worst = Mathf.Max(worst, difference);
				// With a tolerance of 0.5, game 10.0 against 10.4 agrees, while 10.6 is listed as
				// a disagreement.
				if(difference <= Tolerance)
				{
					++agreeing;
				}
				else
				{
					disagreements.Add((difference, Utils.GetPrefabName(instance.gameObject) + " at " + instance.transform.position.ToString("F1") + ": game " + game.ToString("0.0") + ", plans' sums " + ours.ToString("0.0")));
				}
			}

			Report(terminal, "rbsupport: " + compared + " pieces within " + radius.ToString("0") + " m, " + agreeing + " match the game within " + Tolerance + ", largest difference " + worst.ToString("0.0") + ".");
			// Only the eight largest gaps are printed, but worst covers every compared piece,
			// agreeing ones included.
			foreach((float _, string text) in disagreements.OrderByDescending(r => r.difference).Take(8))
			{
				Report(terminal, "  " + text);
			}
			if(disagreements.Count > 0)
			{
				Report(terminal, "  (A piece just built or just hit can differ for a moment while the game catches up. Run it again to see whether a difference stays.)");
			}
		}
	}

	/// <summary>
	/// Every Stonelayer plan near the player, with its support, whether it would stand if built now, and
	/// described with its own hover text.
	/// </summary>
	internal class PlansCommand : ConsoleCommand
	{
		public override string Name => "rbplans";
		public override string Help => "List the Stonelayer plans nearby: support with plans counted, whether it would stand if built now, and what it waits for. Read-only. 'rbplans [radius]'.";
		public override bool IsCheat => true;
		public override bool IsNetwork => false;

		public override void Run(string[] args, Terminal terminal)
		{
			Player player = Player.m_localPlayer;
			if(!player)
			{
				Report(terminal, "rbplans: no player.");
				return;
			}
			if(!Radius(args, terminal, Name, out float radius))
			{
				return;
			}

			// Sorting by height puts lower plans first in the listing.
			List<BuildPlan> nearby = BuildPlan.Loaded
				.Where(p => p && p.View && p.View.IsValid() && (p.transform.position - player.transform.position).sqrMagnitude <= radius * radius)
				.OrderBy(p => p.transform.position.y).ToList();

			Report(terminal, "rbplans: " + nearby.Count + " plans within " + radius.ToString("0") + " m (" + nearby.Count(p => p.IsRebuild) + " rebuild plans).");
			foreach(BuildPlan plan in nearby.Take(40))
			{
				// Any Stands value other than true prints "not yet".
				Report(terminal, "  " + plan.GetHoverName() + " at " + plan.transform.position.ToString("F1") + ": support " + plan.Support.ToString("0.0") + (plan.Stands == true ? ", stands now" : ", not yet") + " · " + StripColor(plan.Explain()) + (plan.View.IsOwner() ? " · owned here" : ""));
			}
			// Only 40 plans get a line; the rest are just counted here.
			if(nearby.Count > 40)
			{
				Report(terminal, "  ... and " + (nearby.Count - 40) + " more.");
			}
		}

		/// <summary>
		/// Removes anything between angle brackets, so "&lt;color=red&gt;x&lt;/color&gt;" becomes
		/// "x"; null becomes an empty string.
		/// </summary>
		private static string StripColor(string text) => Regex.Replace(text ?? "", "<[^>]+>", "");
	}
}
