/*
 * Shows a farm worker's cargo as a grid inside the game's inventory screen, while each move is
 * sent over the network and counted done only when the shared record changes. Update polls the
 * worker's record, lease and the player's receipt, and rebuilds a local projection inventory when
 * the record's revision moves. Clicks and drags reach Selected through the grid callbacks or the
 * patched OnSelectedItem, then pass through Transfer and Submit, and pending locks the panel until
 * a receipt or a failure reason arrives. The Harmony prefixes act only while the static active
 * panel exists.
 */
using Jotunn.Managers;
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Farming
{
    /// <summary>Windowed access to a guardian's inventory; every change still completes on its owner.</summary>
    internal sealed class FarmInventoryPanel : MonoBehaviour
    {
        private static FarmInventoryPanel active;
        private static Harmony patches;
        private FarmSpirit worker;
        private InventoryGrid grid;
        private Inventory projection;
        /// <summary>
        /// New for each opening and sent with every network call; the lease must name it before
        /// Update grants access.
        /// </summary>
        private Guid session;
        /// <summary>
        /// Id of the move in flight; while it is set, Selected and RecoverHeld ignore input.
        /// </summary>
        private Guid pending;
        private bool leased;
        /// <summary>
        /// Say pushes this two seconds ahead so the periodic refresh does not overwrite its message
        /// at once.
        /// </summary>
        private float nextRefresh;
        private float nextLease;
        private Text title;
        private Text status;
        private Button recover;
        private bool craftingVisible;
        private bool infoVisible;
        private const float Top = 260f;
        /// <summary>
        /// Stays -1 until the first rebuild; moves are refused while the record's revision differs
        /// from it.
        /// </summary>
        private long revision = -1L;

        /// <summary>
        /// Routes slot clicks to SelectPrefix, keeps the stock container pane hidden, closes every
        /// cargo panel after the inventory hides, and guards each bool-returning DropItem overload.
        /// </summary>
        internal static void StartPatches() { patches = new Harmony("com.example.fenvelor.farm.inventory"); patches.Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"), new HarmonyMethod(typeof(FarmInventoryPanel), nameof(SelectPrefix)), postfix: null, null, null, null); patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"), new HarmonyMethod(typeof(FarmInventoryPanel), nameof(ContainerPrefix)), null, null, null, null); patches.Patch(AccessTools.Method(typeof(InventoryGui), "Hide"), null, new HarmonyMethod(typeof(FarmInventoryPanel), nameof(CloseAll)), null, null, null); foreach (var method in AccessTools.GetDeclaredMethods(typeof(Humanoid)).Where(m => m.Name == "DropItem" && m.ReturnType == typeof(bool))) { patches.Patch(method, new HarmonyMethod(typeof(FarmInventoryPanel), nameof(PreventProjectionDrop)), null, null, null, null); } }
        /// <summary>
        /// Destroy is deferred, so the panel's OnDestroy and its close message run after
        /// UnpatchSelf.
        /// </summary>
        internal static void StopPatches() { if (active) Destroy(active.gameObject); patches?.UnpatchSelf(); patches = null; }
        internal static void Close() { if (active) DestroyImmediate(active.gameObject); }
        internal static Transform CargoParent() { var i = InventoryGui.instance; return i && i.m_inventoryRoot ? i.m_inventoryRoot : i ? i.transform : GUIManager.CustomGUIFront.transform; }
        private static void CloseAll() { Close(); Hauling.HaulerCargoPanel.Close(); General.GeneralCargoPanel.Close(); Serpents.SerpentCargoPanel.Close(); Mining.MiningCargoPanel.Close(); }

        internal static void Open(FarmSpirit worker)
        {
            if (!InventoryGui.instance || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            // DestroyImmediate runs the old panel's OnDestroy now, so it restores the crafting and
            // info panes before this one records their visibility.
            Hauling.HaulerCargoPanel.Close(); General.GeneralCargoPanel.Close(); Serpents.SerpentCargoPanel.Close(); Mining.MiningCargoPanel.Close(); if (active) DestroyImmediate(active.gameObject);
            var inventory = InventoryGui.instance; inventory.Show(null);
            var window = FarmUI.Instance.CreateWoodpanel(CargoParent(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(270f, 90f), 470f, 340f, false);
            window.name = "Herdwarden inventory";
            active = window.AddComponent<FarmInventoryPanel>(); active.worker = worker; active.session = Guid.NewGuid(); active.craftingVisible = inventory.m_crafting.gameObject.activeSelf; active.infoVisible = inventory.m_info.gameObject.activeSelf;
            inventory.m_crafting.gameObject.SetActive(false); inventory.m_info.gameObject.SetActive(false);
            active.Build(); if (FarmHarvestNetwork.Instance) FarmHarvestNetwork.Instance.InventoryCompleted += active.Completed;
        }
        private Text Label(string value, float y, int size, float height = 38f) { FarmUI ui = FarmUI.Instance; var t = ui.CreateText(value, transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0f, y), ui.AveriaSerif, size, Color.white, false, Color.black, 420f, height, false).GetComponent<Text>(); t.alignment = TextAnchor.MiddleLeft; t.raycastTarget = false; return t; }
        private void Build()
        {
            title = Label(worker.Label + " cargo", 130f, 27); grid = CreateGrid(InventoryGui.instance.m_playerGrid, transform);
            // Releasing a dragged item counts as a plain select, so drag-and-drop takes the same
            // path as click-then-click; right click asks for a split.
            grid.m_onSelected = (_, item, pos, mode) => Selected(_, item, pos, mode);
            grid.m_onRightClick = (_, item, pos) => Selected(_, item, pos, InventoryGrid.Modifier.Split);
            grid.m_onReleased = (source, item, pos) => { if (source && InventoryGui.instance.m_dragItem != null) Selected(source, item, pos, InventoryGrid.Modifier.Select); };
            projection = new Inventory("Spirit cargo", null, 6, 1);
            recover = FarmUI.Instance.CreateButton("Take back kept items", transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0f, -70f), 400f, 30f).GetComponent<Button>(); recover.onClick.AddListener(RecoverHeld); recover.gameObject.SetActive(false);
            status = Label("Opening cargo...", -118f, 16, 62f); CargoWindow.Fit(transform, title, grid, recover, status, 1, Top);
        }
        private void Say(string text) { status.text = text; nextRefresh = Time.unscaledTime + 2f; }
        /// <summary>
        /// Builds an empty grid under parent that borrows the template's cell prefab, spacing and
        /// UI group; its callbacks start as no-ops.
        /// </summary>
        internal static InventoryGrid CreateGrid(InventoryGrid template, Transform parent)
        {
            var host = new GameObject("Farm cargo grid", typeof(RectTransform)); host.transform.SetParent(parent, false);
            var rect = (RectTransform)host.transform; rect.anchorMax = rect.anchorMin = new Vector2(.5f, .5f); rect.pivot = new Vector2(.5f, 1f); rect.anchoredPosition = new Vector2(0f, 76f); rect.sizeDelta = new Vector2(350f, 80f);
            var result = host.AddComponent<InventoryGrid>(); var cells = new GameObject("Cargo cells", typeof(RectTransform)); cells.transform.SetParent(host.transform, false); result.m_gridRoot = (RectTransform)cells.transform; result.m_gridRoot.anchorMin = new Vector2(0f, 1f); result.m_gridRoot.anchorMax = new Vector2(1f, 1f); result.m_gridRoot.pivot = new Vector2(0f, 1f); result.m_gridRoot.sizeDelta = Vector2.zero; result.m_elementPrefab = template.m_elementPrefab; result.m_elementSpace = template.m_elementSpace; result.m_uiGroup = template.m_uiGroup; result.m_tooltipAnchor = rect; result.CanDropDragOntoItem = _ => true; result.m_onSelected = (_, __, ___, ____) => { }; result.m_onRightClick = (_, __, ___) => { }; return result;
        }
        internal static void RefreshGrid(InventoryGrid grid, Inventory inventory, ItemDrop.ItemData drag)
        {
            grid.UpdateInventory(inventory, null, drag);
            // Each cell is re-pinned by its top-left corner, matching the grid root's corner setup
            // in CreateGrid.
            foreach (var element in grid.GetComponentsInChildren<InventoryElement>())
            {
                var rect = (RectTransform)element.transform;
                var corner = new Vector2(0f, 1f); rect.pivot = rect.anchorMin = rect.anchorMax = corner;
            }
        }
        /// <summary>
        /// With a real container open, the panel is destroyed and the stock update runs; otherwise
        /// the stock container pane stays hidden and its update is skipped.
        /// </summary>
        private static bool ContainerPrefix(InventoryGui __instance) { if (!active) return true; if (__instance.m_currentContainer) { DestroyImmediate(active.gameObject); return true; } __instance.m_container.gameObject.SetActive(false); return false; }
        private void RecoverHeld()
        {
            if (!leased || pending != Guid.Empty) return;
            var state = FarmRecoveryRecord.Read(FarmRecoveryRecord.Find(worker));
            // Held items go back as a withdraw of slot 0 with quantity 0, while cargo stacks use
            // slots from 5 up.
            if (state != null && !FarmCargo.Empty(state.Held)) Submit(state, 0, 0);
        }
        /// <summary>
        /// A drop that passes the projection as any argument is refused and its drag cancelled,
        /// since those items are only a local copy of the worker's cargo.
        /// </summary>
        private static bool PreventProjectionDrop(object[] __args, ref bool __result) { if (!active || !__args.Any(a => a == active.projection)) return true; __result = false; active.CancelDrag(); active.Say("Move it to your inventory first, then drop it."); return false; }
        /// <summary>
        /// On the player grid, a click that is neither a Move nor the end of a drag from the
        /// projection runs the stock handler, but only when no move is pending; other clicks on
        /// either grid go to Selected instead.
        /// </summary>
        private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2, InventoryGrid.Modifier __3) { if (!active) return true; var inventory = InventoryGui.instance; if (__0 != inventory.m_playerGrid && __0 != active.grid) return true; if (__0 != active.grid && inventory.m_dragInventory != active.projection && __3 != InventoryGrid.Modifier.Move) return active.pending == Guid.Empty; active.Selected(__0, __1, __2, __3); return false; }
        private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position, InventoryGrid.Modifier modifier)
        {
            var inventory = InventoryGui.instance; if (!leased || pending != Guid.Empty) return;
            if (modifier == InventoryGrid.Modifier.Drop) { CancelDrag(); return; }
            // An active drag ends here: player items dropped on the cargo grid go in, cargo
            // dropped on the player grid comes out, and anything else simply ends the drag.
            if (inventory.m_dragItem != null)
            {
                if (inventory.m_dragInventory == Player.m_localPlayer.GetInventory() && from == grid) Transfer(true, inventory.m_dragItem, inventory.m_dragAmount);
                else if (inventory.m_dragInventory == projection && from == inventory.m_playerGrid) Transfer(false, inventory.m_dragItem, inventory.m_dragAmount);
                else CancelDrag();
                return;
            }
            if (item == null) return;
            // A Move takes the whole stack, with its direction given by the source grid; a Split
            // of a single item falls through to a normal drag.
            if (modifier == InventoryGrid.Modifier.Move) Transfer(from == inventory.m_playerGrid, item, item.m_stack);
            else if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1) inventory.ShowSplitDialog(item, from.GetInventory());
            else inventory.SetupDragItem(item, from.GetInventory(), item.m_stack);
        }
        private void Transfer(bool putting, ItemDrop.ItemData item, int quantity)
        {
            var state = FarmRecoveryRecord.Read(FarmRecoveryRecord.Find(worker));
            // The record is read afresh because the grid may show an older revision; a stale view
            // or a zero amount ends the drag.
            if (state == null || state.Revision != revision || quantity <= 0) { Say("Inventory changed. Select the stack again."); CancelDrag(); return; }
            int index = projection.GetAllItems().IndexOf(item); if (!putting && index < 0) { CancelDrag(); Say("Inventory changed. Select the stack again."); return; }
            // Puts target slot 5, and takes target the item's index plus 5, so the third stack, at
            // index 2, becomes slot 7.
            Submit(state, putting ? 5 : index + 5, quantity, putting ? item : null);
        }
        private void Submit(FarmHarvestState state, int slot, int quantity, ItemDrop.ItemData deposit = null)
        {
            // RecoverHeld reaches here without Transfer's revision test.
            if (state.Revision != revision) { Say("Inventory changed. Select the stack again."); CancelDrag(); return; }
            // Takes pass a zero grid position and an empty signature; if PrepareExchange refuses,
            // nothing is sent.
            var request = Guid.NewGuid(); bool put = deposit != null; if (!FarmWorkerInventory.PrepareExchange(state, Player.m_localPlayer.GetInventory(), put, slot, put ? deposit.m_gridPos.x : 0, put ? deposit.m_gridPos.y : 0, put ? FarmWorkerInventory.Signature(deposit) : System.Array.Empty<byte>(), Player.m_localPlayer.GetPlayerID(), request, quantity)) { Say("No room. Split the stack or free a slot."); return; }
            pending = request; status.text = "Finishing a move...";
            // pending is set before sending so no second move can start; a failed send clears it
            // at once.
            if (!FarmHarvestNetwork.Instance.Inventory(worker, session, put ? FarmHarvestNetwork.Action.InventorySetSlot : FarmHarvestNetwork.Action.InventoryWithdraw, slot, revision, deposit, quantity, request)) { pending = Guid.Empty; Say("No connection. Nothing was moved."); }
        }
        private void Update()
        {
            var player = Player.m_localPlayer; var inventory = InventoryGui.instance;
            // The window closes when the worker, network, player or inventory screen goes away,
            // when either of them dies, or when the player is over 8 units from the worker
            // (squared distance 64).
            if (!worker || !ZNet.instance || !player || player.IsDead() || worker.GetComponent<Character>().IsDead() || !inventory || !InventoryGui.IsVisible() || (player.transform.position - worker.transform.position).sqrMagnitude > 64f) { Destroy(gameObject); return; }
            // Open requests go out every two seconds, independent of the refresh throttle below.
            if (Time.unscaledTime >= nextLease) { nextLease = Time.unscaledTime + 2f; FarmHarvestNetwork.Instance?.Inventory(worker, session, FarmHarvestNetwork.Action.InventoryOpen, 0, 0, null, 0, Guid.Empty); }
            // Refreshes five times a second, or two seconds after Say.
            if (Time.unscaledTime < nextRefresh) return; nextRefresh = Time.unscaledTime + .2f;
            var record = FarmRecoveryRecord.Find(worker); var state = FarmRecoveryRecord.Read(record); var lease = FarmWorkerInventory.ReadLease(record);
            leased = lease != null && lease.Active(ZNet.instance.GetTime().Ticks) && lease.Matches(session, ZNet.GetUID(), player.GetPlayerID(), player.GetZDOID());
            if (state == null) { status.text = "Waiting for access. Stay close."; return; }
            if (pending != Guid.Empty)
            {
                // A move counts as finished only when the player's receipt equals the pending id
                // in N format, the revision has passed the one shown, and the record has left
                // Exchanging; failures are cleared by Completed instead.
                if (player.m_customData.TryGetValue(FarmWorkerInventory.ReceiptKey(state), out var receipt) && receipt == pending.ToString("N") && state.Revision > revision && state.Phase != FarmHarvestState.Step.Exchanging) { pending = Guid.Empty; CancelDrag(); }
                else { status.text = "Finishing a move..."; return; }
            }
            if (state.Revision != revision)
            {
                System.Collections.Generic.List<ItemDrop.ItemData> items;
                // On unreadable cargo the revision is not taken, so unpacking is retried on each
                // refresh and moves stay refused meanwhile.
                try { items = FarmCargo.Unpack(state.Cargo); }
                catch (System.IO.InvalidDataException) { status.text = "Some items come from a missing mod. Reinstall it; the cargo is kept."; return; }
                CancelDrag(); projection.GetAllItems().Clear(); projection = new Inventory("Spirit cargo", null, FarmWorkerInventory.WorkSlots(state), 1);
                // Items fill row 0 left to right, so a stack's x equals its list index, which
                // Transfer relies on.
                for (int i = 0; i < items.Count; i++) { items[i].m_gridPos = new Vector2i(i, 0); projection.GetAllItems().Add(items[i]); }
                revision = state.Revision;
            }
            // The status line stays blank only while the lease is held and exchange is allowed.
            RefreshGrid(grid, projection, inventory.m_dragItem); recover.gameObject.SetActive(!FarmCargo.Empty(state.Held)); recover.interactable = leased && FarmWorkerInventory.MayExchange(state); CargoWindow.Fit(transform, title, grid, recover, status, projection.GetHeight(), Top); status.text = !leased ? "Waiting for access. Stay close." : !FarmWorkerInventory.MayExchange(state) ? "Finishing a move..." : "";
        }
        /// <summary>
        /// Only a non-empty reason for the pending request ends it here; an empty one is left to
        /// the receipt check in Update.
        /// </summary>
        private void Completed(Guid request, string reason) { if (pending != request || string.IsNullOrEmpty(reason)) return; pending = Guid.Empty; CancelDrag(); Say(reason); }
        private void CancelDrag() { var inventory = InventoryGui.instance; if (inventory) { inventory.SetupDragItem(null, null, 0); inventory.HideSplitDialog(); } }
        private void OnDestroy()
        {
            if (FarmHarvestNetwork.Instance) FarmHarvestNetwork.Instance.InventoryCompleted -= Completed;
            if (worker) FarmHarvestNetwork.Instance?.Inventory(worker, session, FarmHarvestNetwork.Action.InventoryClose, 0, 0, null, 0, Guid.Empty);
            // active is cleared only when it still points here, so a newer panel keeps it.
            CancelDrag(); var inventory = InventoryGui.instance; if (inventory) { inventory.m_crafting.gameObject.SetActive(craftingVisible); inventory.m_info.gameObject.SetActive(infoVisible); } if (active == this) active = null;
        }
    }
}
