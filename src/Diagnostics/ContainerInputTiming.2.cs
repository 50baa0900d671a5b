// One native IL clock for transfer input; state machine and effects are unchanged.

namespace Fenvelor.Diagnostics;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class ContainerInputTiming
{
    /// <summary>
    /// Held between Start and Stop so that Stop removes only the patches made under this instance's
    /// id.
    /// </summary>
    private static Harmony patches;

    internal static void Start()
    {
        patches = new Harmony("com.calnotro.fenvelor.container.input");
        patches.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer)),
            transpiler: new HarmonyMethod(typeof(ContainerInputTiming), nameof(RealTime)));
    }

    /// <summary>
    /// Copies every instruction, then points each call to the scaled frame-time getter at the
    /// unscaled one. Exactly one match is required: zero or several throw, and the exception leaves
    /// Start's Patch call, so an unexpected method body is never retimed. For example, with the
    /// time scale at 0, deltaTime reads 0 while unscaledDeltaTime keeps advancing.
    /// </summary>
    internal static IEnumerable<CodeInstruction> RealTime(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> complete = instructions.Select(c => new CodeInstruction(c)).ToList();
        MethodInfo game = typeof(Time).GetProperty(nameof(Time.deltaTime)).GetGetMethod(), real = typeof(Time).GetProperty(nameof(Time.unscaledDeltaTime)).GetGetMethod();
        int replaced = 0;
        foreach (CodeInstruction instruction in complete)
            if (Equals(instruction.operand, game)) { instruction.operand = real; replaced++; }
        if (replaced != 1) throw new System.InvalidOperationException("Native container hold clock changed; timing patch refused");
        return complete;
    }

    /// <summary>
    /// The null-conditional lets Stop run before Start or twice. Clearing the field makes a
    /// repeated call a no-op.
    /// </summary>
    internal static void Stop() { patches?.UnpatchSelf(); patches = null; }
}
