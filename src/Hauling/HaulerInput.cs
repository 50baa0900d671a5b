/*
 * While any of the listed panels is open, Harmony postfixes make the game treat text input as
 * visible and keep the mouse cursor unlocked. Another postfix routes container hover text through
 * ChestNames. Start installs the patches, and Stop removes them and re-runs the camera's mouse
 * capture so normal cursor handling resumes.
 */
using HarmonyLib;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Guide;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;

namespace Fenvelor.Hauling
{
    internal static class HaulerInput
    {
        private static Harmony harmony;
        internal static bool Visible => HaulerPanel.Visible || HaulerFilterPanel.Visible || GeneralPanel.Visible || SerpentPanel.Visible ||
            SerpentDepotPanel.Visible || MiningPanel.Visible || LecternWindow.Visible || ReevesBoardWindow.Visible;
        internal static void Start()
        {
            harmony = new Harmony("com.calnotro.fenvelor.hauler.ui");
            harmony.Patch(AccessTools.Method(typeof(TextInput), nameof(TextInput.IsVisible)), null,
                new HarmonyMethod(typeof(HaulerInput), nameof(TextVisible)));
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"), null,
                new HarmonyMethod(typeof(HaulerInput), nameof(Capture)));
            harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.GetHoverText)), null,
                new HarmonyMethod(typeof(ChestNames), nameof(ChestNames.Hover)));
        }
        /// <summary>
        /// Only ever raises the result to true, so the game's own visibility still counts when no
        /// panel is open.
        /// </summary>
        internal static void TextVisible(ref bool __result) { if (Visible) __result = true; }
        internal static void Capture() { if (Visible) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } }
        internal static void Refresh() { if (GameCamera.instance) GameCamera.instance.UpdateMouseCapture(); }
        internal static void Stop()
        {
            // Refresh runs after unpatching so UpdateMouseCapture applies the game's own cursor
            // state without the override.
            harmony?.UnpatchSelf(); harmony = null; Refresh();
        }
    }
}
