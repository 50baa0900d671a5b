/*
 * Installs Harmony patches on native game types and sets Ready only when every patch applies; any
 * failure unpatches everything and logs the error. Piece.Awake adds helper components to
 * qualifying pieces. UseItem prefixes catch the summoning stone and block stations frozen by a
 * transaction. Output methods are wrapped in a GeneralOutput scope, so items spawned during them
 * can be tracked. ItemDrop hooks track items, refuse pickup of empty or frozen stacks, and route
 * auto-stacking through GeneralOutput.CanAutoStack. The remaining hooks forward piece destruction
 * and deaths, double smelter time for sigil machines, and stamp incinerator output with its
 * station origin.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn;
using Fenvelor.Farming;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Fenvelor.General
{
    /// <summary>
    /// Harmony hooks that let General spirits use native stations and track
    /// the items those stations produce.
    /// </summary>
    internal static class GeneralPatches
    {
        /// <summary>
        /// Builds a HarmonyMethod for a static method of this class, looked up by name.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(GeneralPatches), name);
        }
        internal const string DestroyLaterKey = "fenvelor.general.destroy.later.v1";
        internal static bool Ready;
        private static Harmony harmony;

        internal static void Start()
        {
            try
            {
                harmony = new Harmony("com.example.fenvelor.general");
                harmony.Patch(AccessTools.Method(typeof(Piece), "Awake"), postfix: Hook(nameof(PieceAwake)));
                foreach (var type in new[] { typeof(CraftingStation), typeof(CookingStation), typeof(Fermenter),
                    typeof(Beehive), typeof(SapCollector), typeof(Container), typeof(Switch), typeof(Fireplace),
                    typeof(ShieldGenerator) })
                {
                    // The same prefix is used for every station type; __instance is typed as
                    // Component so a single method fits them all.
                    harmony.Patch(AccessTools.Method(type, "UseItem"), prefix: Hook(nameof(UseItem)));
                }
                foreach (var entry in new[] {
                    (typeof(Smelter), "Spawn"), (typeof(CookingStation), "SpawnItem"),
                    (typeof(Fermenter), "DelayedTap"), (typeof(Beehive), "RPC_Extract"),
                    (typeof(SapCollector), "RPC_Extract") })
                {
                    // The finalizer runs even when the original throws, so the output scope is
                    // always closed out.
                    harmony.Patch(AccessTools.Method(entry.Item1, entry.Item2),
                        prefix: Hook(nameof(OutputStart)), finalizer: Hook(nameof(OutputFinish)));
                }
                harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"), postfix: Hook(nameof(ItemLoaded)));
                harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Load"), postfix: Hook(nameof(ItemLoaded)));
                harmony.Patch(AccessTools.Method(typeof(ItemDrop), "OnCreateNew", new[] { typeof(ItemDrop), typeof(bool) }),
                    postfix: Hook(nameof(ItemCreated)));
                harmony.Patch(AccessTools.Method(typeof(ItemDrop), "AutoStackItems"),
                    transpiler: Hook(nameof(StackTranspiler)));
                harmony.Patch(AccessTools.Method(typeof(ItemDrop), "CanPickup"), prefix: Hook(nameof(Pickup)));
                harmony.Patch(AccessTools.Method(typeof(WearNTear), "Destroy"), prefix: Hook(nameof(DestroyPiece)));
                harmony.Patch(AccessTools.Method(typeof(Character), "OnDeath"), prefix: Hook(nameof(Death)));
                harmony.Patch(AccessTools.Method(typeof(Incinerator), "Incinerate"), postfix: Hook(nameof(Incinerate)));
                harmony.Patch(AccessTools.Method(typeof(Smelter), "GetDeltaTime"), postfix: Hook(nameof(SmelterTime)));
                Ready = true;
            }
            catch (Exception error)
            {
                // Removes any patches already applied, so a partial set never stays active.
                Stop();
                Jotunn.Logger.LogError("General station hooks unavailable: " + error);
            }
        }
        internal static void Stop()
        {
            Ready = false;
            harmony?.UnpatchSelf();
            harmony = null;
        }

        private static void PieceAwake(Piece __instance)
        {
            // Does nothing when PrefabManager has no instance.
            if (!__instance || PrefabManager.Instance == null) return;
            var obj = __instance.gameObject;
            // Smelters get an offering component, and stations, fuel targets and containers get a
            // watch component; both are added only if absent, so Awake running again adds no
            // duplicates.
            if (obj.GetComponent<Smelter>() && !obj.GetComponent<GeneralStationOffering>())
                obj.AddComponent<GeneralStationOffering>();
            if (GeneralStations.Eligible(obj) || GeneralStations.FuelTarget(obj) ||
                obj.GetComponent<Container>()) {
                if (!obj.GetComponent<GeneralStationWatch>())
                    obj.AddComponent<GeneralStationWatch>();
            }
        }
        /// <summary>
        /// Returning false skips the native UseItem, and __result becomes its return value; __0 is
        /// the user and __1 the item.
        /// </summary>
        private static bool UseItem(Component __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            var station = GeneralStations.Root(__instance.gameObject);
            if (!station) return true;
            // For the summoning stone, __result is true on both paths while the original is
            // skipped. A Summon request goes out only for the local player on an eligible station
            // with a valid ZDO.
            if (__1?.m_dropPrefab && __1.m_dropPrefab.name == "Fenvelor_GeneralOffering")
            {
                __result = true;
                if (__0 != Player.m_localPlayer || !GeneralRegistration.Ready || !GeneralStations.Eligible(station))
                {
                    GeneralNetwork.Say("Use this summoning stone on a crafting or production station, such as a workbench, forge, smelter or kiln. Your summoning stone was not used.");
                    return false;
                }
                var id = station.GetComponent<ZNetView>();
                if (id && id.IsValid()) GeneralNetwork.Instance?.Request(new GeneralNetwork.Command
                {
                    Action = GeneralNetwork.Action.Summon,
                    Subject = id.GetZDO().m_uid,
                });
                return false;
            }
            // A frozen station refuses every other item, reports false and tells only the local
            // player.
            if (GeneralTransaction.Frozen(station.GetComponent<ZNetView>()?.GetZDO()))
            {
                __result = false;
                if (__0 == Player.m_localPlayer) GeneralNetwork.Say("This station is busy moving items. Try again in a moment.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reuses the UseItem prefix through the target's Smelter. accepted becomes true only on
        /// the summoning-stone path, because the pass-through and frozen paths leave it false.
        /// </summary>
        internal static bool TryOffering(GameObject target, Humanoid user, ItemDrop.ItemData item)
        {
            var accepted = false;
            UseItem(target.GetComponent<Smelter>(), user, item, ref accepted);
            return accepted;
        }
        private static void OutputStart(Component __instance, out GeneralOutput.Scope __state)
        {
            __state = GeneralOutput.Begin(__instance.gameObject);
        }
        /// <summary>
        /// Writes the scope captured by OutputStart into GeneralOutput.Current and returns the
        /// exception unchanged, so errors still propagate.
        /// </summary>
        private static Exception OutputFinish(Exception __exception, GeneralOutput.Scope __state)
        {
            GeneralOutput.Current = __state;
            return __exception;
        }
        private static void ItemLoaded(ItemDrop __instance) { GeneralOutput.Track(__instance); }
        private static void ItemCreated(ItemDrop __0) { GeneralOutput.Track(__0); }
        /// <summary>
        /// Pickup is refused for empty stacks or items whose ZDO is frozen by a transaction;
        /// otherwise the native check runs.
        /// </summary>
        private static bool Pickup(ItemDrop __instance, ref bool __result)
        {
            if (__instance.m_itemData.m_stack > 0 &&
                !GeneralTransaction.Frozen(__instance.GetComponent<ZNetView>()?.GetZDO()))
                return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// Replaces the one m_itemData.m_shared.m_autoStack field chain in AutoStackItems with
        /// loading argument 0 and calling CanAutoStack. Any other match count throws, which makes
        /// Start unpatch everything.
        /// </summary>
        internal static IEnumerable<CodeInstruction> StackTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var result = instructions.ToList();
            var items = typeof(ItemDrop).GetField("m_itemData",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var shared = typeof(ItemDrop.ItemData).GetField("m_shared",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var autostack = typeof(ItemDrop.ItemData.SharedData).GetField("m_autoStack",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var replaced = 0;
            // The window of three instructions must stay inside the list, hence index + 2 < Count.
            for (int index = 0; index + 2 < result.Count; index++)
            {
                if (result[index].opcode != OpCodes.Ldfld || !Equals(result[index].operand, items) ||
                    result[index + 1].opcode != OpCodes.Ldfld || !Equals(result[index + 1].operand, shared) ||
                    result[index + 2].opcode != OpCodes.Ldfld || !Equals(result[index + 2].operand, autostack))
                    continue;
                // Labels or exception blocks on the second or third instruction would be lost by
                // the replacement, so they are rejected.
                if (result[index + 1].labels.Count > 0 || result[index + 2].labels.Count > 0 ||
                    result[index + 1].blocks.Count > 0 || result[index + 2].blocks.Count > 0)
                    throw new InvalidOperationException("Native item-stacking predicate contains an unexpected branch");
                var argument = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and blocks from the first removed instruction move to the new one, so
                // branches that targeted the chain still land on it.
                argument.labels.AddRange(result[index].labels);
                argument.blocks.AddRange(result[index].blocks);
                var allowed = new CodeInstruction(OpCodes.Call,
                    typeof(GeneralOutput).GetMethod("CanAutoStack", BindingFlags.Static | BindingFlags.NonPublic));
                result.RemoveRange(index, 3);
                result.InsertRange(index, new[] { argument, allowed });
                replaced++;
                // Steps past the inserted pair, so the scan continues after the replacement.
                index++;
            }
            if (replaced != 1) throw new InvalidOperationException("Native item-stacking shape changed; expected one candidate predicate");
            return result;
        }
        private static bool DestroyPiece(WearNTear __instance)
        {
            // Returning false from BeforeDestroy skips the native destroy.
            return GeneralLifecycle.BeforeDestroy(__instance.GetComponent<ZNetView>());
        }
        private static void Death(Character __instance)
        {
            GeneralLifecycle.MarkDeath(__instance.GetComponent<GeneralSpirit>());
        }
        private static void SmelterTime(Smelter __instance, ref double __result)
        {
            // Only positive deltas are doubled. Example: 1.5 seconds becomes 3, so a sigil machine
            // advances twice as far per tick.
            if (__result > 0 && WorkerUpgrades.SigilMachine(__instance)) __result *= 2;
        }
        private static void Incinerate(Incinerator __instance, ref IEnumerator __result)
        {
            // Swaps the returned coroutine for a wrapper that runs the original first.
            __result = TrackIncineration(__instance, __result);
        }
        /// <summary>
        /// Runs the original coroutine to completion. Then, only on the owner while the incinerator
        /// is in use, carries a claim and has a station identity, it stamps each item with the
        /// origin in "N" format and saves the container.
        /// </summary>
        private static IEnumerator TrackIncineration(Incinerator incin, IEnumerator original)
        {
            while (original.MoveNext()) yield return original.Current;
            var view = incin ? incin.GetComponent<ZNetView>() : null;
            if (view && view.IsValid() && view.IsOwner() && incin.isInUse &&
                view.GetZDO().GetString("fenvelor.general.claim.v1", "").Length > 0 &&
                FarmStorage.Identity(view.GetZDO(), "fenvelor.general.station.v1",
                out var origin))
            {
                foreach (var item in incin.m_container.GetInventory().GetAllItems())
                    item.m_customData["fenvelor.general.output.origin.v1"] = origin.ToString("N");
                incin.m_container.Save();
            }
        }
    }
}
