/*
 * Adds an alternate-use action on a map table's read switch that opens a window listing saved
 * serpent routes, fetched through the RequestRoutes hook. While the window is open, Harmony
 * postfixes append a hover hint, make TextInput.IsVisible report true and keep the cursor
 * unlocked. Each Query is tagged with a counter, and a reply is kept only if it is the latest and
 * the window is still open. Routes are deduplicated by identity, sorted by the position of point A
 * and shown six per page. Choosing one closes the window and passes the route and table to
 * SerpentMap.ViewAtTable. Access is checked again each frame, in each reply and on each click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace Fenvelor.Serpents
{
    internal sealed class SerpentCartography : MonoBehaviour
    {
        private static Harmony harmony;
        private static SerpentCartography active;
        /// <summary>
        /// Set by other code; it receives the table's ZDOID and a callback with the route list and
        /// a message. While null, Query reports that routes are unavailable.
        /// </summary>
        internal static Action<ZDOID, Action<List<SerpentState>,string>> RequestRoutes;
        private MapTable table;
        private Text status;
        private GameObject content;
        private readonly List<SerpentState> routes = new List<SerpentState>();
        private int page;
        /// <summary>
        /// waiting stops Refresh from starting a second query; query numbers requests so stale
        /// replies are dropped.
        /// </summary>
        private bool waiting;
        private int query;

        internal static bool Visible => active && active.isActiveAndEnabled;

        internal static void Initialize()
        {
            harmony = new Harmony("com.calnotro.fenvelor.serpent.cartography");
            harmony.Patch(AccessTools.Method(typeof(Switch), "Interact"),
                new HarmonyMethod(typeof(SerpentCartography), nameof(Interact)));
            harmony.Patch(AccessTools.Method(typeof(Switch), "GetHoverText"),
                postfix: new HarmonyMethod(typeof(SerpentCartography), nameof(Hover)));
            harmony.Patch(AccessTools.Method(typeof(TextInput), "IsVisible"),
                postfix: new HarmonyMethod(typeof(SerpentCartography), nameof(InputVisible)));
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"),
                postfix: new HarmonyMethod(typeof(SerpentCartography), nameof(Capture)));
        }

        internal static void Shutdown()
        {
            Close(); SerpentMap.ClearTable(); RequestRoutes = null;
            harmony?.UnpatchSelf(); harmony = null;
        }

        /// <summary>
        /// Requires the live local player within 8 m of the table (compared squared against 64), a
        /// valid network view on the table, and PrivateArea.CheckAccess to pass at the table's
        /// position.
        /// </summary>
        internal static bool Access(MapTable source, Player player)
        {
            if (!source || !player || player != Player.m_localPlayer || player.IsDead() ||
                (source.transform.position - player.transform.position).sqrMagnitude > 8 * 8)
                return false;
            ZNetView view = source.GetComponent<ZNetView>();
            return view && view.IsValid() && PrivateArea.CheckAccess(source.transform.position, 0, false, false);
        }

        /// <summary>
        /// Only the switch that is the table's own read switch counts; other switches under a
        /// MapTable return null.
        /// </summary>
        private static MapTable ReadTable(Switch control)
        {
            MapTable table = control ? control.GetComponentInParent<MapTable>() : null;
            return table && table.m_readSwitch == control ? table : null;
        }

        /// <summary>
        /// Takes over only an alt use without hold by the local player; it reports the interaction
        /// as handled and skips the original even when access is denied.
        /// </summary>
        private static bool Interact(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            MapTable table = ReadTable(__instance);
            if (!table || !alt || hold || !Player.m_localPlayer || character != Player.m_localPlayer) return true;
            __result = true;
            if (!Access(table, Player.m_localPlayer))
            { Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                "Cartography table access denied."); return false; }
            Open(table);
            return false;
        }

        private static void Hover(Switch __instance, ref string __result)
        {
            // The hint is added only when access would be granted, and it is localized when
            // possible so the key placeholders are filled in.
            if (!Access(ReadTable(__instance), Player.m_localPlayer)) return;
            __result += Localization.instance != null
                ? Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] View serpent routes")
                : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] View serpent routes";
        }

        private static void InputVisible(ref bool __result)
        {
            if (Visible) __result = true;
        }

        private static void Capture()
        {
            if (!Visible) return;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }

        private static void Close()
        {
            if (active) UnityEngine.Object.DestroyImmediate(active.gameObject);
        }

        private static void Open(MapTable source)
        {
            if (!Access(source, Player.m_localPlayer) || !Minimap.instance || GUIManager.IsHeadless() ||
                !GUIManager.CustomGUIFront) return;
            // Clears any other serpent window, selection and table view before building.
            Close(); SerpentPanel.Close(); SerpentSelection.Cancel(); SerpentMap.ClearSelection(); SerpentMap.ClearTable();
            GameObject root = HaulerUI.Root("Serpent routes at cartography table", 760f, 590f);
            active = root.AddComponent<SerpentCartography>();
            active.table = source;
            HaulerUI.Label(root.transform, "Serpent routes", -5f, 247f, 660f, 38f, 27);
            HaulerUI.Label(root.transform, "Choose a saved route to view A, B and its recorded journey on the map.",
                -5f, 201f, 660f, 58f, 18);
            active.status = HaulerUI.Label(root.transform, "Reading saved routes...", -5f, -201f, 660f, 50f, 16);
            HaulerUI.Button(root.transform, "Refresh", -100f, -253f, 160f, () =>
            { if (active && !active.waiting) active.Query(); }, 30);
            HaulerUI.Button(root.transform, "Close", 100f, -253f, 160f, Close, 30);
            // Unlocks the cursor at once instead of waiting for the next camera update.
            active.Query(); Capture();
        }

        private void Query()
        {
            // The counter rises even when the hook is missing, so any reply from an earlier
            // request is dropped.
            waiting = true; int currentQuery = ++query;
            if (RequestRoutes == null)
            { waiting = false; status.text = "Route information is unavailable. Try again shortly."; return; }
            ZNetView view = table.GetComponent<ZNetView>();
            RequestRoutes(view.GetZDO().m_uid, (available, message) =>
            {
                // Drops the reply if this window was destroyed or replaced, a newer query was
                // sent, or access was lost meanwhile.
                if (!this || active != this || query != currentQuery || !Access(table, Player.m_localPlayer)) return;
                waiting = false; routes.Clear();
                // Keeps routes whose Complete check passes, the first per Identity, ordered by A's
                // x and then z.
                if (available != null) routes.AddRange(available.Where(s => s != null && s.Route != null &&
                    s.Route.Complete(out _)).GroupBy(s => s.Identity).Select(g => g.First()).OrderBy(s => s.Route.A.Anchor.x)
                    .ThenBy(s => s.Route.A.Anchor.z));
                // A message from the reply takes precedence over the route count text.
                status.text = !string.IsNullOrEmpty(message) ? message
                    : routes.Count == 0
                    ? "No serpent routes yet. Ride a serpent to a depot, press Record route, then Finish route here at another depot."
                    : routes.Count + " saved routes. Viewing does not change the table's shared map.";
                page = 0; Rebuild();
            });
        }

        private void Rebuild()
        {
            if (content) DestroyImmediate(content);
            content = new GameObject("Saved routes", typeof(RectTransform)); content.transform.SetParent(transform, false);
            // With 14 routes on page 2 (index 1), first is 6 and count is 6; on page 3, first is
            // 12 and count is 2.
            int first = page * 6, count = Math.Min(6, routes.Count - first);
            for (int visible = 0; visible < count; ++visible)
            {
                SerpentState saved = routes[first + visible]; int number = first + visible + 1;
                SerpentRoute route = saved.Route;
                // Length is shown as kilometres with two decimals, so 2345 becomes 2.35.
                string label = "Route " + number + "  ·  " + (route.Length / 1000d).ToString("0.00") +
                    " km  ·  A (" + Mathf.RoundToInt(route.A.Anchor.x) + ", " + Mathf.RoundToInt(route.A.Anchor.z) + ")";
                HaulerUI.Button(content.transform, label, 0, 137 - visible * 45, 650, () =>
                {
                    if (!Access(table, Player.m_localPlayer)) { Close(); return; }
                    // Table and route are copied to locals because Close destroys this component
                    // before the map view opens.
                    MapTable source = table; SerpentRoute path = route; Close();
                    SerpentMap.ViewAtTable(path, source, "Serpent route " + number);
                }, 36);
            }
            if (routes.Count > 6)
            {
                var previous = HaulerUI.Button(content.transform, "Previous", -175f, -149f, 150f,
                    () => { --page; Rebuild(); }, 30);
                previous.interactable = page > 0;
                // Page count rounds up: 13 routes give (13 + 5) / 6 = 3 pages.
                HaulerUI.Label(content.transform, (page + 1) + " / " + ((routes.Count + 5) / 6), -20f, -149f, 85f, 32f, 17);
                var next = HaulerUI.Button(content.transform, "Next", 175f, -149f, 150f,
                    () => { ++page; Rebuild(); }, 30);
                next.interactable = first + 6 < routes.Count;
            }
        }

        private void Update()
        {
            // Closes on lost access or Escape; otherwise the cursor is unlocked again each frame.
            if (!Access(table, Player.m_localPlayer) || Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            Capture();
        }

        private void OnDestroy()
        {
            if (active == this) active = null;
            // Runs after active is cleared, so the recomputed mouse capture no longer sees the
            // window as visible.
            if (GameCamera.instance) GameCamera.instance.UpdateMouseCapture();
        }
    }
}
