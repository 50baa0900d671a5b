using System.Collections.Generic;
using System.Linq;

using System.Reflection;

using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Diagnostics;

/// <summary>
/// Makes `InventoryGui.UpdateContainer` advance its clock by `Time.unscaledDeltaTime` instead of `Time.deltaTime`.
/// </summary>
internal static class ContainerInputTiming
{
	private static Harmony patches;

	internal static void Start()
	{
		patches = new Harmony("com.calnotro.fenvelor.container.input");
		patches.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer)), transpiler: new HarmonyMethod(typeof(ContainerInputTiming), nameof(RealTime)));
	}

	/// <summary>
	/// Requires exactly one get_deltaTime call, so the patch applies only where the method has the shape this
	/// code assumes and refuses anywhere else.
	/// </summary>
	internal static IEnumerable<CodeInstruction> RealTime(IEnumerable<CodeInstruction> instructions)
	{
		// Works on copies of the instructions, so the operand swap below changes only this list.
		List<CodeInstruction> code = instructions.Select(c => new CodeInstruction(c)).ToList();
		MethodInfo was = typeof(Time).GetProperty(nameof(Time.deltaTime)).GetGetMethod();
		int found = 0;
		foreach(CodeInstruction c in code)
		{
			if(!Equals(c.operand, was)) continue;
			c.operand = typeof(Time).GetProperty(nameof(Time.unscaledDeltaTime)).GetGetMethod();
			++found;
		}
		// Zero matches and several matches both throw, so a rewritten method is returned only when
		// exactly one call was swapped.
		if(found != 1) throw new System.InvalidOperationException("Native container hold clock changed; timing patch refused");
		return code;
	}

	internal static void Stop()
	{
		// Stop is safe before Start or twice: the null check covers both, and clearing the field
		// makes a repeat a no-op.
		patches?.UnpatchSelf();
		patches = null;
	}
}
