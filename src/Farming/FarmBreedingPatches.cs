/*
 * Hooks Procreation so that breeding of tamed adults goes through FarmBreedingNetwork. A prefix on
 * Procreate turns ordinary ticks into network requests and lets only the network's own execution
 * run. A transpiler replaces the single m_maxCreatures read with DensityLimit. A prefix on
 * MakePregnant permits conception only when the network allows it. Start verifies the IL layout
 * before patching and unpatches everything on any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Farming;

internal static class FarmBreedingPatches
{
    private const string PatchId = "com.calnotro.fenvelor.breeding";
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static Harmony harmony;
    internal static bool Enabled { get; private set; }

    internal static void Start()
    {
        try
        {
            var procreate = AccessTools.Method(typeof(Procreation), nameof(Procreation.Procreate));
            var original = PatchProcessor.GetOriginalInstructions(procreate);
            // Dry run of the transpiler on the unpatched IL, so an unexpected layout throws here
            // before any patch is applied.
            Transform(original).ToList();
            harmony = new Harmony(PatchId);
            harmony.Patch(procreate,
                prefix: new HarmonyMethod(typeof(FarmBreedingPatches), nameof(BeforeTick)),
                transpiler: new HarmonyMethod(typeof(FarmBreedingPatches), nameof(Transform)));
            harmony.Patch(AccessTools.Method(typeof(Procreation), "MakePregnant"),
                prefix: new HarmonyMethod(typeof(FarmBreedingPatches), nameof(BeforeConception)));
            Enabled = true;
            Jotunn.Logger.LogInfo("Fenvelor breeding policy enabled: managed density override and shared ceiling " +
                                  100 + ".");
        }
        catch (Exception e)
        {
            Stop();
            Jotunn.Logger.LogError("Fenvelor breeding policy disabled: patch verification failed. " + e);
        }
    }

    internal static void Stop() { Enabled = false; harmony?.UnpatchSelf(); harmony = null; }

    /// <summary>
    /// Requires IsPregnant to be called before the single `ldarg.0; ldfld m_maxCreatures; blt; ret`
    /// sequence and requires exactly one MakePregnant reference. The ldfld then becomes a call to
    /// DensityLimit, which consumes the same instance and pushes the int the comparison expects.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions)
    {
        // Copies every instruction so the caller's list is untouched, which the dry run in Start
        // relies on.
        var source = instructions.Select(x => new CodeInstruction(x)).ToList();
        var density = typeof(Procreation).GetField("m_maxCreatures", Members);
        var conception = typeof(Procreation).GetMethod("MakePregnant", Members);
        var pregnancy = typeof(Procreation).GetMethod("IsPregnant", Members);
        int load = source.FindIndex(x => x.opcode == OpCodes.Ldfld && Equals(x.operand, density));
        int pregnant = source.FindIndex(x => Equals(x.operand, pregnancy));
        if (load < 1 || load + 2 >= source.Count || pregnant < 0 || pregnant >= load ||
            source.Count(x => x.opcode == OpCodes.Ldfld && Equals(x.operand, density)) != 1 ||
            source.Count(x => Equals(x.operand, conception)) != 1 ||
            source[load - 1].opcode != OpCodes.Ldarg_0 ||
            (source[load + 1].opcode != OpCodes.Blt && source[load + 1].opcode != OpCodes.Blt_S) ||
            source[load + 2].opcode != OpCodes.Ret)
            throw new InvalidOperationException("Unexpected Procreate density/birth/conception layout.");
        source[load].opcode = OpCodes.Call;
        source[load].operand = typeof(FarmBreedingPatches).GetMethod(nameof(DensityLimit), Members);
        return source;
    }

    /// <summary>
    /// True lets Procreate run; false skips it. Non-adults, animals this peer does not own, untamed
    /// animals and pregnant animals keep normal behaviour. Without a network instance, tamed adults
    /// are skipped. Hungry or alerted animals run normally, but the MakePregnant prefix still
    /// blocks their conception.
    /// </summary>
    private static bool BeforeTick(Procreation __instance)
    {
        if (!Enabled || !FarmBreedingArea.IsAdult(__instance.m_nview?.GetZDO()) || !__instance.m_nview.IsValid() ||
            !__instance.m_nview.IsOwner() || !__instance.m_tameable || !__instance.m_tameable.IsTamed() || __instance.IsPregnant())
            return true;
        var network = FarmBreedingNetwork.Instance;
        if (!network) return false;
        if (network.IsExecuting(__instance)) return true;
        if (__instance.m_tameable.IsHungry() || (__instance.m_baseAI && __instance.m_baseAI.IsAlerted())) return true;
        network.Request(__instance);
        return false;
    }

    private static int DensityLimit(Procreation animal)
    {
        // int.MaxValue means the nearby-creature comparison never stops a farm-bound command.
        return Enabled && FarmBreedingNetwork.Instance && FarmBreedingNetwork.Instance.BypassDensity(animal)
            ? int.MaxValue
            : animal.m_maxCreatures;
    }

    private static bool BeforeConception(Procreation __instance)
    {
        if (!Enabled || !FarmBreedingArea.IsAdult(__instance.m_nview?.GetZDO())) return true;
        // Adults conceive only within a network command that CanConceive approves; with no network
        // instance, conception is refused.
        return FarmBreedingNetwork.Instance && FarmBreedingNetwork.Instance.CanConceive(__instance);
    }
}
