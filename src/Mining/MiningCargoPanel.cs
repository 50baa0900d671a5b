/*
 * Shows a mining spirit's cargo as a five-wide grid beside the player inventory, and turns drags,
 * move-clicks and splits into Put and Take requests sent through MiningNetwork. Only one instance
 * is kept in the static field; Harmony prefixes on InventoryGui and Humanoid send clicks on either
 * grid to it, block drops from the cargo view, and hide the vanilla container panel. The grid is a
 * local projection that is rebuilt from the worker's ZDO whenever its revision changes. Moves are
 * sent only while this player holds an active session lease and no earlier request is waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Fenvelor.Farming;

namespace Fenvelor.Mining
{
    internal sealed class MiningCargoPanel : MonoBehaviour
    {
        /// <summary>
        /// Open and Close destroy any earlier panel before replacing it, and OnDestroy clears the
        /// field only if it still points at that instance.
        /// </summary>
        private static MiningCargoPanel active; private static Harmony patches;
        private MiningSpirit worker; private InventoryGrid grid; private Inventory projection;
        /// <summary>
        /// session ties the lease to this panel. pending holds the request ID waiting for
        /// confirmation and is Guid.Empty when idle. next and nextLease are unscaled-time deadlines
        /// for the grid refresh and the lease renewal.
        /// </summary>
        private Guid session, pending; private bool leased, craftingVisible, infoVisible; private float next, nextLease;
        private Text title, status;
        /// <summary>
        /// revision starts at -1 so that the first state read normally differs from it and builds
        /// the projection.
        /// </summary>
        private const float Top = 295f; private Button recover; private long revision = -1;
        internal static MiningSpirit SelectedSpirit { get { return active ? active.worker : null; } }
        internal static void StartPatches()
        {
            patches = new Harmony("com.calnotro.fenvelor.mining.cargo");
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"), prefix: new HarmonyMethod(typeof(MiningCargoPanel), "SelectPrefix"));
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"), prefix: new HarmonyMethod(typeof(MiningCargoPanel), "ContainerPrefix"));
            // Every bool-returning DropItem declared on Humanoid gets the same prefix, so a drop
            // through any of these overloads is checked against the projection.
            foreach (System.Reflection.MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Humanoid)).Where(m => m.Name == "DropItem" && m.ReturnType == typeof(bool)))
                patches.Patch(method, prefix: new HarmonyMethod(typeof(MiningCargoPanel), "PreventDrop"));
        }
        internal static void StopPatches() { if (active) DestroyImmediate(active.gameObject); patches?.UnpatchSelf(); patches = null; }
        internal static void Close() { if (active) DestroyImmediate(active.gameObject); }
        internal static void Open(MiningSpirit spirit)
        {
            if (!spirit || !InventoryGui.instance || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            // Panels for the other worker kinds are closed first, so only one cargo window is on
            // screen.
            FarmInventoryPanel.Close(); Hauling.HaulerCargoPanel.Close(); General.GeneralCargoPanel.Close(); Serpents.SerpentCargoPanel.Close();
            if (active) DestroyImmediate(active.gameObject);
            InventoryGui gui = InventoryGui.instance; gui.Show(null, 1);
            GameObject root = FarmUI.Instance.CreateWoodpanel(FarmInventoryPanel.CargoParent(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(270f, 90f), 470f, 410f, false);
            root.name = "Mining cargo"; active = root.AddComponent<MiningCargoPanel>(); active.worker = spirit; active.session = Guid.NewGuid();
            // Both visibilities are saved before they are hidden so that OnDestroy can put them
            // back.
            active.craftingVisible = gui.m_crafting.gameObject.activeSelf; active.infoVisible = gui.m_info.gameObject.activeSelf;
            gui.m_crafting.gameObject.SetActive(false); gui.m_info.gameObject.SetActive(false); active.Build(gui.m_playerGrid);
            if (MiningNetwork.Instance) MiningNetwork.Instance.Completed += active.Completed;
        }
        private void Build(InventoryGrid template)
        {
            title = Hauling.HaulerUI.Label(transform, "Orebringer cargo", 0, 165, 420, 38, 27);
            grid = FarmInventoryPanel.CreateGrid(template, transform); grid.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 128);
            // A right-click acts as Split, and a release during a drag acts as Select so that
            // dropping onto the grid completes the move.
            grid.m_onSelected = Selected; grid.m_onRightClick = (g, i, p) => Selected(g, i, p, InventoryGrid.Modifier.Split);
            grid.m_onReleased = (g, i, p) => { if (g && InventoryGui.instance.m_dragItem != null) Selected(g, i, p, InventoryGrid.Modifier.Select); };
            projection = new Inventory("Mining cargo", null, 5, 1);
            recover = Hauling.HaulerUI.Button(transform, "Take back kept items", 0, -99, 400, () => Recover(), 30); recover.gameObject.SetActive(false);
            status = Hauling.HaulerUI.Label(transform, "Opening cargo...", 0, -153, 420, 62, 16);
            CargoWindow.Fit(transform, title, grid, recover, status, 1, Top);
        }
        private static bool ContainerPrefix(InventoryGui __instance)
        { if (!active) return true; if (__instance.m_currentContainer) { DestroyImmediate(active.gameObject); return true; } __instance.m_container.gameObject.SetActive(false); return false; }
        /// <summary>
        /// If any argument is the projection inventory, the drop returns false and the drag is
        /// cancelled, so projected items can never be dropped into the world.
        /// </summary>
        private static bool PreventDrop(object[] __args, ref bool __result) { if (!active || !__args.Any(a => a == active.projection)) return true; __result = false; active.CancelDrag(); return false; }
        private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2, InventoryGrid.Modifier __3)
        {
            if (!active) return true;
            InventoryGui gui = InventoryGui.instance; if (__0 != gui.m_playerGrid && __0 != active.grid) return true;
            // A click is a transfer when it lands on the cargo grid, ends a drag that started in
            // the projection, or uses Move. Other player-grid clicks go to vanilla only while no
            // request is pending.
            bool transfer = __0 == active.grid || gui.m_dragInventory == active.projection || __3 == InventoryGrid.Modifier.Move;
            if (transfer) { active.Selected(__0, __1, __2, __3); return false; } return active.pending == Guid.Empty;
        }
        private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position, InventoryGrid.Modifier modifier)
        {
            // Input is ignored without a valid lease or while a move is waiting, so at most one
            // request is in flight.
            if (!leased || pending != Guid.Empty) return; InventoryGui gui = InventoryGui.instance;
            if (modifier == InventoryGrid.Modifier.Drop) { CancelDrag(); return; }
            if (gui.m_dragItem != null)
            {
                // A drag from the player inventory onto the cargo grid is a put, and a drag from
                // the projection onto the player grid is a take. Any other drag is cancelled.
                if (gui.m_dragInventory == Player.m_localPlayer.GetInventory() && from == grid) Transfer(true, gui.m_dragItem, gui.m_dragAmount);
                else if (gui.m_dragInventory == projection && from == gui.m_playerGrid) Transfer(false, gui.m_dragItem, gui.m_dragAmount);
                else CancelDrag(); return;
            }
            if (item == null) return;
            // Move transfers the whole stack. A click on the player grid means put, anything else
            // means take.
            if (modifier == InventoryGrid.Modifier.Move) Transfer(from == gui.m_playerGrid, item, item.m_stack);
            else if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1)
                gui.ShowSplitDialog(item, from.GetInventory());
            else gui.SetupDragItem(item, from.GetInventory(), item.m_stack);
        }
        private void Transfer(bool put, ItemDrop.ItemData item, int amount)
        { int index = projection.GetAllItems().IndexOf(item); if (!put && index < 0) { CancelDrag(); return; } Submit(put ? MiningNetwork.Action.Put : MiningNetwork.Action.Take, index + 5, amount, put ? item : null); }
        /// <summary>
        /// Asks for all held items back, with index 0, an unlimited amount and no item data.
        /// </summary>
        private void Recover() { Submit(MiningNetwork.Action.Take, 0, int.MaxValue, null); }
        private void Submit(MiningNetwork.Action action, int index, int amount, ItemDrop.ItemData item)
        {
            if (!leased || pending != Guid.Empty || amount <= 0) return;
            ZDO record = MiningRecord.For(worker); MiningState state = MiningRecord.Read(record);
            // The request is refused if the worker state changed since the grid was drawn, which
            // keeps the sent revision matched to what the player sees.
            if (state == null || state.Revision != revision || state.Pending) { CancelDrag(); Say("Inventory changed. Select the stack again."); return; }
            MiningNetwork.Command c = Command(action, state, record); c.Index = index; c.Amount = amount;
            if (item != null) { c.X = item.m_gridPos.x; c.Y = item.m_gridPos.y; c.Data = FarmWorkerInventory.Signature(item); }
            // Prepare runs locally against the player inventory first. A null result means the
            // move cannot fit, and nothing is sent.
            if (MiningInventory.Prepare(state, Player.m_localPlayer.GetInventory(), c) == null) { Say("No room. Split the stack or free a slot."); return; }
            pending = c.Request; status.text = "Finishing a move...";
            // If the request cannot be sent, pending is cleared at once so the panel does not stay
            // locked.
            if (!MiningNetwork.Instance || !MiningNetwork.Instance.Request(c)) { pending = Guid.Empty; Say("No connection. Nothing was moved."); }
        }
        private MiningNetwork.Command Command(MiningNetwork.Action action, MiningState s, ZDO record)
        { return new MiningNetwork.Command { Request = Guid.NewGuid(), Action = action, Subject = record.m_uid, WorkerToken = s.Worker, Session = session, Revision = s.Revision, Source = true }; }
        private void Update()
        {
            Player player = Player.m_localPlayer; InventoryGui gui = InventoryGui.instance;
            // The panel closes when the player moves more than 8 m away (64 is 8 squared), when
            // either side dies, or when the inventory is hidden.
            if (!worker || !ZNet.instance || !player || player.IsDead() || worker.GetComponent<Character>().IsDead() || !gui || !InventoryGui.IsVisible() || (player.transform.position - worker.transform.position).sqrMagnitude > 64f) { Destroy(gameObject); return; }
            ZDO record = MiningRecord.For(worker); MiningState state = MiningRecord.Read(record); if (state == null) return;
            // An Open command is sent every 2 s to renew the lease, even before any lease has been
            // seen.
            if (Time.unscaledTime >= nextLease) { nextLease = Time.unscaledTime + 2; MiningNetwork.Instance?.Request(Command(MiningNetwork.Action.Open, state, record)); }
            if (Time.unscaledTime < next) return; next = Time.unscaledTime + .2f;
            FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
            // The lease counts only if it is unexpired and matches this panel's session, peer,
            // player ID and player ZDO.
            leased = lease != null && lease.Active(MiningNetwork.Now) && lease.Matches(session, ZNet.GetUID(), player.GetPlayerID(), player.GetZDOID());
            if (pending != Guid.Empty)
            {
                string reply;
                // Success is confirmed when the player's custom data reply for this worker equals
                // the pending ID, the revision has moved past the drawn one, and the state is no
                // longer pending. Until then the rest of the refresh is skipped.
                if (player.m_customData.TryGetValue("fenvelor.worker.transfer." + state.Worker.ToString("N"), out reply) && reply == pending.ToString("N") && state.Revision > revision && !state.Pending)
                { pending = Guid.Empty; CancelDrag(); }
                else { status.text = "Finishing a move..."; return; }
            }
            if (state.Revision != revision)
            {
                // More than five items gives two rows. For example, 7 items gives Max(5,7) = 7 >
                // 5, so the height is 2 and the sixth item lands at (0,1).
                List<ItemDrop.ItemData> items = FarmCargo.Unpack(state.Cargo); CancelDrag(); projection = new Inventory("Mining cargo", null, 5, Math.Max(5, items.Count) > 5 ? 2 : 1);
                for (int i = 0; i < items.Count; i++) { items[i].m_gridPos = new Vector2i(i % 5, i / 5); projection.GetAllItems().Add(items[i]); } revision = state.Revision;
            }
            FarmInventoryPanel.RefreshGrid(grid, projection, gui.m_dragItem);
            // The recover button appears only while something is held, and it can be clicked only
            // with a lease and no pending move.
            recover.gameObject.SetActive(!FarmCargo.Empty(state.Held)); recover.interactable = leased && !state.Pending;
            CargoWindow.Fit(transform, title, grid, recover, status, projection.GetHeight(), Top);
            status.text = !leased ? "Waiting for access. Stay close." : state.Pending ? "Finishing a move..." : "";
        }
        /// <summary>
        /// This only handles failures with a reason for the request this panel sent. Success is
        /// detected in Update.
        /// </summary>
        private void Completed(Guid request, string reason) { if (pending != request || string.IsNullOrEmpty(reason)) return; pending = Guid.Empty; CancelDrag(); Say(reason); }
        /// <summary>
        /// Pushing next forward by 2 s keeps Update from overwriting the message straight away.
        /// </summary>
        private void Say(string text) { status.text = text; next = Time.unscaledTime + 2; }
        private void CancelDrag() { InventoryGui gui = InventoryGui.instance; if (gui) { gui.SetupDragItem(null, null, 0); gui.HideSplitDialog(); } }
        private void OnDestroy()
        {
            if (MiningNetwork.Instance) MiningNetwork.Instance.Completed -= Completed;
            ZDO record = worker ? MiningRecord.For(worker) : null; MiningState state = MiningRecord.Read(record);
            // A Close command is sent only if the worker's state can still be read.
            if (state != null) MiningNetwork.Instance?.Request(Command(MiningNetwork.Action.Close, state, record));
            CancelDrag(); InventoryGui gui = InventoryGui.instance;
            if (gui) { gui.m_crafting.gameObject.SetActive(craftingVisible); gui.m_info.gameObject.SetActive(infoVisible); }
            if (active == this) active = null;
        }
    }
}
