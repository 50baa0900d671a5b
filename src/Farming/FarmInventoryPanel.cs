/*
 * Shows a farm spirit's cargo as a five-column grid inside the game's inventory window, and turns
 * item moves between that grid and the local player's inventory into network requests instead of
 * editing either inventory directly. Open builds the panel, hides the crafting and info panes and
 * subscribes to completion events. Update renews an access lease every 2 seconds, polls the
 * worker's recorded state every 0.2 seconds, and rebuilds a local projection inventory whenever
 * the state's revision changes. Harmony prefixes intercept grid clicks, container updates and item
 * drops, so the stock GUI does not edit or drop the projection's items. One pending request id
 * blocks further moves until a receipt or failure reason arrives, and destroying the panel
 * restores the panes and sends a close action.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Fenvelor.Upkeep;
using Fenvelor.Hauling;
using Fenvelor.Fishing;
using Fenvelor.Foraging;
using Fenvelor.Mining;
using Fenvelor.General;

namespace Fenvelor.Farming
{
    internal sealed class FarmInventoryPanel : MonoBehaviour
    {
        /// <summary>
        /// The single open panel. The static Harmony hooks check it, Open replaces it, and
        /// OnDestroy clears it.
        /// </summary>
        private static FarmInventoryPanel active;
        private static Harmony patches;
        private FarmSpirit worker;
        private InventoryGrid grid;
        private Inventory projection;
        /// <summary>
        /// Random id made per Open and sent with every lease, open, close and exchange request;
        /// Update compares it with the lease read from the worker's record.
        /// </summary>
        private Guid session;
        /// <summary>
        /// Id of the one outstanding exchange, or Guid.Empty when none. While it is set, Selected
        /// and RecoverHeld ignore input, and SelectPrefix blocks normal player-grid clicks.
        /// </summary>
        private Guid pending;
        private bool leased;
        /// <summary>
        /// Revision of the state last unpacked into the projection. Starting at -1 makes the first
        /// successful poll rebuild the grid, and any Transfer before that fails the revision check.
        /// </summary>
        private long revision = -1;
        /// <summary>
        /// Earliest time of the next state poll. Say pushes it 2 seconds ahead so its message is
        /// not overwritten by the 0.2-second poll.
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
        /// Every DropItem overload on Humanoid that returns bool is patched, so a drop from the
        /// projection is blocked whichever overload the game calls.
        /// </summary>
        internal static void StartPatches()
        {
            patches = new Harmony("com.calnotro.fenvelor.farm.inventory");
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"), prefix: new HarmonyMethod(typeof(FarmInventoryPanel), "SelectPrefix"));
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"), prefix: new HarmonyMethod(typeof(FarmInventoryPanel), "ContainerPrefix"));
            // Hiding the inventory window closes this panel and every other cargo panel, through
            // CloseAll.
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "Hide"), postfix: new HarmonyMethod(typeof(FarmInventoryPanel), "CloseAll"));
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Humanoid)).Where(m => m.Name == "DropItem" && m.ReturnType == typeof(bool)))
                patches.Patch(method, prefix: new HarmonyMethod(typeof(FarmInventoryPanel), nameof(PreventProjectionDrop)));
        }

        internal static void StopPatches()
        {
            // Uses deferred Destroy, unlike Close, which destroys at once.
            if (active) Destroy(active.gameObject);
            patches?.UnpatchSelf();
            patches = null;
        }

        internal static void Close()
        {
            // DestroyImmediate runs OnDestroy at once, so the lease is released and the pane
            // visibility is restored before any caller continues.
            if (active) DestroyImmediate(active.gameObject);
        }

        internal static Transform CargoParent()
        {
            InventoryGui gui = InventoryGui.instance;
            // Falls back from the inventory root, to the inventory GUI's own transform, to the
            // custom front GUI layer when no inventory GUI exists.
            return gui && gui.m_inventoryRoot ? gui.m_inventoryRoot : gui ? gui.transform : GUIManager.CustomGUIFront.transform;
        }

        private static void CloseAll()
        {
            Close();
            HaulerCargoPanel.Close();
            GeneralCargoPanel.Close();
            global::Fenvelor.Serpents.SerpentCargoPanel.Close();
            MiningCargoPanel.Close();
            FishingCargoPanel.Close();
            UpkeepCargoPanel.Close();
            ForageCargoPanel.Close();
            global::Fenvelor.Guarding.GuardCargoPanel.Close();
            global::Fenvelor.Building.BuilderCargoPanel.Close();
        }

        internal static void Open(FarmSpirit worker)
        {
            // Does nothing on a headless instance or when the inventory GUI or custom front layer
            // is missing.
            if (!InventoryGui.instance || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            HaulerCargoPanel.Close(); GeneralCargoPanel.Close(); global::Fenvelor.Serpents.SerpentCargoPanel.Close();
            MiningCargoPanel.Close(); FishingCargoPanel.Close(); UpkeepCargoPanel.Close(); ForageCargoPanel.Close();
            global::Fenvelor.Guarding.GuardCargoPanel.Close(); global::Fenvelor.Building.BuilderCargoPanel.Close();
            // The old panel must be destroyed before the crafting and info visibility is read
            // below. Its OnDestroy restores those panes; without this, the new panel would record
            // them as hidden and never bring them back.
            if (active) DestroyImmediate(active.gameObject);
            InventoryGui gui = InventoryGui.instance;
            // Opens the inventory window with no container, so ContainerPrefix sees no current
            // container and keeps the container pane hidden.
            gui.Show(null, 1);
            GameObject spirit = FarmUI.Instance.CreateWoodpanel(CargoParent(), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(270f, 90f), 470f, 340f, false);
            spirit.name = "Herdwarden inventory";
            active = spirit.AddComponent<FarmInventoryPanel>();
            active.worker = worker;
            active.session = Guid.NewGuid();
            // The panes are hidden while the panel is open; their prior visibility is restored in
            // OnDestroy.
            active.craftingVisible = gui.m_crafting.gameObject.activeSelf;
            active.infoVisible = gui.m_info.gameObject.activeSelf;
            gui.m_crafting.gameObject.SetActive(false);
            gui.m_info.gameObject.SetActive(false);
            active.Build();
            // Unsubscribed in OnDestroy. If no network instance exists, no completion reasons are
            // ever delivered.
            if (FarmHarvestNetwork.Instance) FarmHarvestNetwork.Instance.InventoryCompleted += active.Completed;
        }

        /// <summary>
        /// Makes a 420-wide, left-aligned label centred horizontally at height y. Raycasts are off
        /// so the text never catches clicks meant for the grid or the button.
        /// </summary>
        private Text Label(string value, float y, int size, float height = 38f)
        {
            Text text = FarmUI.Instance.CreateText(value, transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, y), FarmUI.Instance.AveriaSerif, size, Color.white, false, Color.black, 420f, height, false).GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.raycastTarget = false;
            return text;
        }

        private void Build()
        {
            title = Label(worker.Label + " cargo", 130f, 27);
            grid = CreateGrid(InventoryGui.instance.m_playerGrid, transform);
            grid.m_onSelected = Selected;
            // A right-click is handled as a Split selection.
            grid.m_onRightClick = (g, i, p) => Selected(g, i, p, InventoryGrid.Modifier.Split);
            // Releasing the mouse over a cell while a drag is in progress acts as a Select, which
            // lets Selected complete the drop.
            grid.m_onReleased = (g, i, p) => { if (g && InventoryGui.instance.m_dragItem != null) Selected(g, i, p, InventoryGrid.Modifier.Select); };
            // Placeholder 5×2 projection until Update unpacks the real cargo and sizes it to one
            // or two rows.
            projection = new Inventory("Spirit cargo", null, 5, 2);
            recover = FarmUI.Instance.CreateButton("Take back kept items", transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -70f), 400f, 30f).GetComponent<Button>();
            recover.onClick.AddListener(RecoverHeld);
            // Stays hidden until the worker's Held cargo is non-empty; Update toggles it.
            recover.gameObject.SetActive(false);
            status = Label("Opening cargo...", -118f, 16, 62f);
            CargoWindow.Fit(transform, title, grid, recover, status, 1, Top);
        }

        /// <summary>
        /// Update rewrites the status text on every poll, so the next poll is delayed by 2 seconds
        /// to keep this message visible.
        /// </summary>
        private void Say(string text)
        {
            status.text = text;
            nextRefresh = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// Builds a grid from scratch, copying only the element prefab, spacing and UI group from
        /// the template. The cell root is stretched across the top edge and pivoted top-left.
        /// </summary>
        internal static InventoryGrid CreateGrid(InventoryGrid template, Transform parent)
        {
            GameObject owner = new GameObject("Farm cargo grid", typeof(RectTransform));
            owner.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)owner.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, 76f);
            rect.sizeDelta = new Vector2(350f, 80f);
            InventoryGrid grid = owner.AddComponent<InventoryGrid>();
            GameObject cells = new GameObject("Cargo cells", typeof(RectTransform));
            cells.transform.SetParent(owner.transform, false);
            grid.m_gridRoot = (RectTransform)cells.transform;
            grid.m_gridRoot.anchorMin = new Vector2(0f, 1f);
            grid.m_gridRoot.anchorMax = new Vector2(1f, 1f);
            grid.m_gridRoot.pivot = new Vector2(0f, 1f);
            grid.m_gridRoot.sizeDelta = Vector2.zero;
            grid.m_elementPrefab = template.m_elementPrefab;
            grid.m_elementSpace = template.m_elementSpace;
            grid.m_uiGroup = template.m_uiGroup;
            grid.m_tooltipAnchor = rect;
            // Accepts a drag dropped onto any occupied cell; Selected then decides what happens.
            grid.CanDropDragOntoItem = _ => true;
            // No-op handlers so the grid never invokes a null callback; callers assign their own
            // afterward.
            grid.m_onSelected = (g, i, p, m) => { };
            grid.m_onRightClick = (g, i, p) => { };
            return grid;
        }

        /// <summary>
        /// After UpdateInventory lays out the cells, each element's pivot and anchors are forced to
        /// the top-left corner. This matches the top-left pivot given to the cell root in
        /// CreateGrid.
        /// </summary>
        internal static void RefreshGrid(InventoryGrid grid, Inventory inventory, ItemDrop.ItemData drag)
        {
            grid.UpdateInventory(inventory, null, drag);
            foreach (InventoryElement element in grid.GetComponentsInChildren<InventoryElement>())
            {
                RectTransform rect = (RectTransform)element.transform;
                rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            }
        }

        /// <summary>
        /// While the panel is open, the stock container refresh is skipped and the container pane
        /// is hidden. If a real container becomes current, the panel is destroyed and the original
        /// method runs.
        /// </summary>
        private static bool ContainerPrefix(InventoryGui __instance)
        {
            if (!active) return true;
            if (__instance.m_currentContainer) { DestroyImmediate(active.gameObject); return true; }
            __instance.m_container.gameObject.SetActive(false);
            return false;
        }

        /// <summary>
        /// Asks for the held items back as a take at slot 0 with quantity 0. It only does this when
        /// leased, no request is pending, and Held is non-empty.
        /// </summary>
        private void RecoverHeld()
        {
            if (!leased || pending != Guid.Empty) return;
            FarmHarvestState state = FarmRecoveryRecord.Read(FarmRecoveryRecord.Find(worker));
            if (state != null && !FarmCargo.Empty(state.Held)) Submit(state, 0, 0);
        }

        /// <summary>
        /// Skips any DropItem call that names the projection inventory among its arguments,
        /// reporting false as the result. Other drops run normally.
        /// </summary>
        private static bool PreventProjectionDrop(object[] __args, ref bool __result)
        {
            if (!active || !__args.Any(a => a == active.projection)) return true;
            __result = false;
            active.CancelDrag();
            active.Say("Move it to your inventory first, then drop it.");
            return false;
        }

        private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2, InventoryGrid.Modifier __3)
        {
            if (!active) return true;
            InventoryGui gui = InventoryGui.instance;
            // Clicks on grids other than the player grid and this panel's grid are left to the
            // game.
            if (__0 != gui.m_playerGrid && __0 != active.grid) return true;
            // A player-grid click with no drag from the projection and no Move modifier runs
            // normally, but only while no request is pending.
            if (__0 != active.grid && gui.m_dragInventory != active.projection
                && __3 != InventoryGrid.Modifier.Move) return active.pending == Guid.Empty;
            active.Selected(__0, __1, __2, __3);
            return false;
        }

        private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position, InventoryGrid.Modifier modifier)
        {
            InventoryGui gui = InventoryGui.instance;
            // Ignores input without a valid lease or while an exchange is still pending.
            if (!leased || pending != Guid.Empty) return;
            if (modifier == InventoryGrid.Modifier.Drop) { CancelDrag(); return; }
            if (gui.m_dragItem != null)
            {
                // A drag from the player's inventory released on the cargo grid is a put. A drag
                // from the projection released on the player grid is a take. Any other combination
                // is cancelled.
                if (gui.m_dragInventory == Player.m_localPlayer.GetInventory() && from == grid)
                    Transfer(true, gui.m_dragItem, gui.m_dragAmount);
                else if (gui.m_dragInventory == projection && from == gui.m_playerGrid)
                    Transfer(false, gui.m_dragItem, gui.m_dragAmount);
                else CancelDrag();
                return;
            }
            if (item == null) return;
            // Move sends the whole stack away from the grid that was clicked: from the player grid
            // it is a put, from the cargo grid it is a take.
            if (modifier == InventoryGrid.Modifier.Move)
                Transfer(from == gui.m_playerGrid, item, item.m_stack);
            else if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1)
                gui.ShowSplitDialog(item, from.GetInventory());
            else gui.SetupDragItem(item, from.GetInventory(), item.m_stack);
        }

        /// <summary>
        /// Rereads the worker's state and requires that its revision still equals the one on
        /// screen, and that the quantity is positive.
        /// </summary>
        private void Transfer(bool putting, ItemDrop.ItemData item, int quantity)
        {
            FarmHarvestState state = FarmRecoveryRecord.Read(FarmRecoveryRecord.Find(worker));
            if (state == null || state.Revision != revision || quantity <= 0)
            { Say("Inventory changed. Select the stack again."); CancelDrag(); return; }
            // Finds the item by position in the projection's item list. The take slot is that
            // index plus 5, so index 2 is sent as slot 7. A put always sends 5, and RecoverHeld
            // sends 0.
            int index = projection.GetAllItems().IndexOf(item);
            if (!putting && index < 0) { CancelDrag(); Say("Inventory changed. Select the stack again."); return; }
            Submit(state, putting ? 5 : index + 5, quantity, putting ? item : null);
        }

        private void Submit(FarmHarvestState state, int slot, int quantity, ItemDrop.ItemData deposit = null)
        {
            // Checked again because RecoverHeld calls here directly, without Transfer's check.
            if (state.Revision != revision)
            {
                Say("Inventory changed. Select the stack again.");
                CancelDrag();
                return;
            }
            // One fresh id per exchange is given to both PrepareExchange and the network call, so
            // the receipt and the completion reason can be matched to it.
            Guid request = Guid.NewGuid();
            bool putting = deposit != null;
            // When the local preparation fails, nothing is sent and no pending request is
            // recorded.
            if (!FarmWorkerInventory.PrepareExchange(state, Player.m_localPlayer.GetInventory(), putting, slot,
                putting ? deposit.m_gridPos.x : 0, putting ? deposit.m_gridPos.y : 0,
                putting ? FarmWorkerInventory.Signature(deposit) : new byte[0], Player.m_localPlayer.GetPlayerID(), request, quantity))
            { Say("No room. Split the stack or free a slot."); return; }
            // Set before sending. If the send fails it is cleared again, so input is not blocked
            // forever.
            pending = request;
            status.text = "Finishing a move...";
            if (!FarmHarvestNetwork.Instance.Inventory(worker, session,
                    putting ? FarmHarvestNetwork.Action.InventoryPut : FarmHarvestNetwork.Action.InventoryTake, slot, revision, deposit, quantity, request))
            { pending = Guid.Empty; Say("No connection. Nothing was moved."); }
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            // Closes the panel if the worker, network or GUI is gone, if either character is dead,
            // if the inventory is hidden, or if the player is more than 8 m away (64 is 8
            // squared).
            if (!worker || !ZNet.instance || !player || player.IsDead() || worker.GetComponent<Character>().IsDead()
                || !gui || !InventoryGui.IsVisible() || (player.transform.position - worker.transform.position).sqrMagnitude > 64f)
            { Destroy(gameObject); return; }
            // Lease renewal runs on its own 2-second timer and is not delayed by Say.
            if (Time.unscaledTime >= nextLease)
            {
                nextLease = Time.unscaledTime + 2f;
                FarmHarvestNetwork.Instance?.Inventory(worker, session, FarmHarvestNetwork.Action.InventoryOpen, 0, 0, null, 0, Guid.Empty);
            }
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;
            ZDO zdo = FarmRecoveryRecord.Find(worker);
            FarmHarvestState state = FarmRecoveryRecord.Read(zdo);
            FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(zdo);
            // Access requires a lease active at the current network time and matching this
            // session, this peer, the player's id and the player's object id.
            leased = lease != null && lease.Active(ZNet.instance.GetTime().Ticks)
                && lease.Matches(session, ZNet.GetUID(), player.GetPlayerID(), player.GetZDOID());
            if (state == null) { status.text = "Waiting for access. Stay close."; return; }
            if (pending != Guid.Empty)
            {
                // A pending move ends only when three things hold: the player's custom data under
                // the receipt key holds the request id in "N" format, the state revision has moved
                // past the displayed one, and the phase is no longer Exchanging. Until then the
                // panel waits.
                if (player.m_customData.TryGetValue(FarmWorkerInventory.ReceiptKey(state), out string receipt)
                    && receipt == pending.ToString("N") && state.Revision > revision && state.Phase != FarmHarvestState.Step.Exchanging)
                { pending = Guid.Empty; CancelDrag(); }
                else { status.text = "Finishing a move..."; return; }
            }
            if (state.Revision != revision)
            {
                List<ItemDrop.ItemData> local;
                // On undecodable cargo the revision stays unchanged, so unpacking is retried on
                // every poll.
                try { local = FarmCargo.Unpack(state.Cargo); }
                catch (InvalidDataException) { status.text = "Some items come from a missing mod. Reinstall it; the cargo is kept."; return; }
                CancelDrag();
                projection.GetAllItems().Clear();
                // Uses one row unless the work slots or the item count exceed 5. Three items with
                // four slots gives 1 row; six items gives 2 rows.
                projection = new Inventory("Spirit cargo", null, 5, Math.Max(FarmWorkerInventory.WorkSlots(state), local.Count) > 5 ? 2 : 1);
                // Items fill row by row, so index 7 goes to column 2, row 1.
                for (int i = 0; i < local.Count; i++) { local[i].m_gridPos = new Vector2i(i % 5, i / 5); projection.GetAllItems().Add(local[i]); }
                revision = state.Revision;
            }
            // Redraws on every poll, passing the current drag item to the grid.
            RefreshGrid(grid, projection, gui.m_dragItem);
            recover.gameObject.SetActive(!FarmCargo.Empty(state.Held));
            recover.interactable = leased && FarmWorkerInventory.MayExchange(state);
            CargoWindow.Fit(transform, title, grid, recover, status, projection.GetHeight(), Top);
            // The status is empty only when leased and exchanges are allowed.
            status.text = !leased ? "Waiting for access. Stay close." : !FarmWorkerInventory.MayExchange(state) ? "Finishing a move..." : "";
        }

        /// <summary>
        /// Replies for other requests are ignored. An empty reason leaves the request pending, so
        /// Update's receipt check decides when it ends.
        /// </summary>
        private void Completed(Guid request, string reason)
        {
            if (pending != request || string.IsNullOrEmpty(reason)) return;
            pending = Guid.Empty;
            CancelDrag();
            Say(reason);
        }

        private void CancelDrag()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui) return;
            // Clears any dragged item and closes the split dialog, so no half-made move survives a
            // refusal or a refresh.
            gui.SetupDragItem(null, null, 0);
            gui.HideSplitDialog();
        }

        private void OnDestroy()
        {
            if (FarmHarvestNetwork.Instance) FarmHarvestNetwork.Instance.InventoryCompleted -= Completed;
            // Tells the network side the panel is closing, as long as the worker still exists.
            if (worker) FarmHarvestNetwork.Instance?.Inventory(worker, session, FarmHarvestNetwork.Action.InventoryClose,
                0, 0, null, 0, Guid.Empty);
            CancelDrag();
            InventoryGui gui = InventoryGui.instance;
            if (gui)
            {
                gui.m_crafting.gameObject.SetActive(craftingVisible);
                gui.m_info.gameObject.SetActive(infoVisible);
            }
            // Cleared only if it still points here, so a deferred Destroy cannot clear a newer
            // panel that Open has already set.
            if (active == this) active = null;
        }
    }
}
