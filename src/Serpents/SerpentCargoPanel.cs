/*
 * Shows a 10 by 5 cargo window for a serpent worker next to the game inventory, and Harmony
 * prefixes on InventoryGui and Humanoid send clicks, drags and drops that touch the cargo grid
 * into this panel. One static instance holds the chosen worker, a session Guid made fresh for each
 * opening, and a local projection Inventory rebuilt from the worker's stored state. Update asks
 * for an access lease every two seconds, reads the state every 0.2 seconds and rebuilds the
 * projection whenever the stored revision changes. A move is first checked locally, then sent as a
 * network command, and only one request may be pending at a time. That request ends when the
 * player's custom data records it or when the Completed event gives a reason. Closing sends a
 * Close command and restores the crafting and info panels.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace Fenvelor.Serpents
{
    internal sealed class SerpentCargoPanel : MonoBehaviour
    {
        /// <summary>
        /// The one open panel; the static prefixes read it, and a null or destroyed instance means
        /// no panel is open.
        /// </summary>
        private static SerpentCargoPanel active;
        private static Harmony patches;
        private SerpentBody worker;
        private InventoryGrid grid;
        private Inventory projection;
        /// <summary>
        /// Revision of the stored state that the projection was built from; -1 makes the first
        /// Update that reads a state rebuild it.
        /// </summary>
        private long revision = -1;
        /// <summary>
        /// Made new on each Open and sent with every command; the lease must match it, so a lease
        /// from an earlier opening does not grant access.
        /// </summary>
        private Guid session;
        /// <summary>
        /// Id of the one move in flight; Guid.Empty means none, and Selected and Submit ignore
        /// input while it is set.
        /// </summary>
        private Guid pending;
        private bool leased;
        /// <summary>
        /// Visibility of the crafting and info panels when the window opened, restored by
        /// OnDestroy.
        /// </summary>
        private bool craftingVisible;
        private bool infoVisible;
        /// <summary>
        /// next throttles the state read to every 0.2 s, and Say pushes it 2 s ahead so a message
        /// stays on screen; nextLease paces the Open request to every 2 s.
        /// </summary>
        private float next, nextLease;
        private Text title, status;
        private const float Top = 335f;

        internal static SerpentBody SelectedSpirit => active ? active.worker : null;

        internal static void StartPatches()
        {
            patches = new Harmony("com.calnotro.fenvelor.serpent.cargo");
            patches.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem)),
                new HarmonyMethod(typeof(SerpentCargoPanel), nameof(SelectPrefix)));
            patches.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer)),
                new HarmonyMethod(typeof(SerpentCargoPanel), nameof(ContainerPrefix)));
            // Every declared DropItem overload that returns bool is patched, so no drop path can
            // take items out of the projection.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Humanoid))
                .Where(m => m.Name == nameof(Humanoid.DropItem) && m.ReturnType == typeof(bool)))
            {
                patches.Patch(method, new HarmonyMethod(typeof(SerpentCargoPanel), nameof(PreventDrop)));
            }
        }

        internal static void StopPatches()
        {
            // The panel is destroyed before unpatching, so no instance is left once the prefixes
            // are gone.
            if (active) DestroyImmediate(active.gameObject);
            patches?.UnpatchSelf(); patches = null;
        }

        internal static void Close()
        {
            if (active) DestroyImmediate(active.gameObject);
        }

        internal static void Open(SerpentBody spirit)
        {
            // Opens nothing without a worker or inventory GUI, on a headless instance, or when the
            // custom GUI layer is missing.
            if (!spirit || !InventoryGui.instance || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            FarmInventoryPanel.Close(); GeneralCargoPanel.Close(); HaulerCargoPanel.Close(); MiningCargoPanel.Close();
            SerpentPanel.Close();
            if (active) DestroyImmediate(active.gameObject);
            InventoryGui inventory = InventoryGui.instance;
            // Shows the inventory with no container; ContainerPrefix then keeps the vanilla
            // container view hidden while this panel is open.
            inventory.Show(null);
            GameObject panel = FarmUI.Instance.CreateWoodpanel(FarmInventoryPanel.CargoParent(),
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(250f, 45f), 650f, 580f, false);
            panel.name = "Serpent cargo";
            active = panel.AddComponent<SerpentCargoPanel>();
            active.worker = spirit; active.session = Guid.NewGuid();
            active.craftingVisible = inventory.m_crafting.gameObject.activeSelf;
            active.infoVisible = inventory.m_info.gameObject.activeSelf;
            inventory.m_crafting.gameObject.SetActive(false);
            inventory.m_info.gameObject.SetActive(false);
            active.Build(inventory.m_playerGrid);
            // Unsubscribed again in OnDestroy.
            if (SerpentNetwork.Instance) SerpentNetwork.Instance.Completed += active.Completed;
        }

        private void Build(InventoryGrid template)
        {
            title = HaulerUI.Label(transform, "Serpent cargo", 0, 245, 600, 38, 27);
            grid = FarmInventoryPanel.CreateGrid(template, transform);
            ((RectTransform)grid.transform).anchoredPosition = new Vector2(0, 210);
            ((RectTransform)grid.transform).sizeDelta = new Vector2(grid.m_elementSpace * 10, grid.m_elementSpace * 5);
            // Shrinks the grid to fit 600 units: with an element space of 70, ten columns are 700
            // wide, giving a scale of about 0.857; narrower spacing keeps a scale of 1.
            grid.transform.localScale = Vector3.one * Mathf.Min(1f, 600f / (grid.m_elementSpace * 10));
            grid.m_onSelected = Selected;
            grid.m_onRightClick = (g, i, p) => Selected(g, i, p, InventoryGrid.Modifier.Split);
            // A release counts as a drop onto the cargo grid only while an item is being dragged.
            grid.m_onReleased = (g, i, p) =>
            {
                if (g && InventoryGui.instance.m_dragItem != null) Selected(g, i, p, InventoryGrid.Modifier.Select);
            };
            // Empty until Update reads the stored state and fills it.
            projection = new Inventory("Serpent cargo", null, 10, 5);
            status = HaulerUI.Label(transform, "Opening cargo...", 0, -223, 600, 62, 16);
            CargoWindow.Fit(transform, title, grid, null, status, 5, Top);
        }

        /// <summary>
        /// While the panel is open, the vanilla container update is skipped and its view hidden; if
        /// a real container opens, the panel closes and the vanilla update runs.
        /// </summary>
        private static bool ContainerPrefix(InventoryGui __instance)
        {
            if (!active) return true;
            if (__instance.m_currentContainer) { DestroyImmediate(active.gameObject); return true; }
            __instance.m_container.gameObject.SetActive(false);
            return false;
        }

        /// <summary>
        /// Blocks any drop call with the projection among its arguments: the result is false, the
        /// drag is cleared, and the original method is skipped.
        /// </summary>
        private static bool PreventDrop(object[] __args, ref bool __result)
        {
            if (!active || !__args.Any(a => a == active.projection)) return true;
            __result = false;
            active.CancelDrag();
            return false;
        }

        /// <summary>
        /// Clicks on other grids run as usual. Clicks on the cargo grid, drags that started in the
        /// projection, and Move clicks on the player grid go to Selected. Any other player-grid
        /// click runs only while no move is pending.
        /// </summary>
        private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2, InventoryGrid.Modifier __3)
        {
            if (!active) return true;
            InventoryGui inv = InventoryGui.instance;
            if (__0 != inv.m_playerGrid && __0 != active.grid) return true;
            if (__0 == active.grid || inv.m_dragInventory == active.projection || __3 == InventoryGrid.Modifier.Move)
            {
                active.Selected(__0, __1, __2, __3);
                return false;
            }
            return active.pending == Guid.Empty;
        }

        /// <summary>
        /// Ignored until the lease is held and nothing is pending. While dragging, dropping a
        /// player item on the cargo grid puts it, and dropping a projection item on the player grid
        /// takes it; any other target cancels. Without a drag, Move sends the whole stack away from
        /// the grid clicked, Split opens the split dialog for stacks above 1, and anything else
        /// starts dragging the full stack.
        /// </summary>
        private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position, InventoryGrid.Modifier modifier)
        {
            if (!leased || pending != Guid.Empty) return;
            InventoryGui inv = InventoryGui.instance;
            if (modifier == InventoryGrid.Modifier.Drop) { CancelDrag(); return; }
            if (inv.m_dragItem != null)
            {
                if (inv.m_dragInventory == Player.m_localPlayer.GetInventory() && from == grid)
                    Transfer(true, inv.m_dragItem, inv.m_dragAmount);
                else if (inv.m_dragInventory == projection && from == inv.m_playerGrid)
                    Transfer(false, inv.m_dragItem, inv.m_dragAmount);
                else CancelDrag();
                return;
            }
            if (item == null) return;
            if (modifier == InventoryGrid.Modifier.Move) Transfer(from == inv.m_playerGrid, item, item.m_stack);
            else if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1)
                inv.ShowSplitDialog(item, from.GetInventory());
            else inv.SetupDragItem(item, from.GetInventory(), item.m_stack);
        }

        private void Transfer(bool put, ItemDrop.ItemData item, int amount)
        {
            // A put uses an item from the player's inventory, so its index here is -1 and the item
            // itself is sent; a take relies on the index.
            int index = projection.GetAllItems().IndexOf(item);
            if (!put && index < 0) { CancelDrag(); return; }
            Submit(put ? SerpentNetwork.Action.Put : SerpentNetwork.Action.Take, index, amount, put ? item : null);
        }

        private void Submit(SerpentNetwork.Action action, int index, int amount, ItemDrop.ItemData item)
        {
            if (!leased || pending != Guid.Empty || amount <= 0) return;
            ZDO record = worker && worker.View && worker.View.IsValid() ? worker.View.GetZDO() : null;
            SerpentState state = SerpentRecord.Read(record);
            // The projection must still show the stored revision, and the state must not be
            // mid-move. Otherwise the chosen stack may no longer be the one stored, so the drag is
            // cleared and the player must select again.
            if (state == null || state.Revision != revision || state.Pending) { CancelDrag(); Say("Inventory changed. Select the stack again."); return; }
            var command = Command(action, state, record);
            command.Index = index; command.Amount = amount;
            if (item != null)
            {
                command.X = item.m_gridPos.x; command.Y = item.m_gridPos.y;
                // For a put, the player item's grid position and signature go with the command.
                command.Data = FarmWorkerInventory.Signature(item);
            }
            // Checks the move against the stored state and the player's inventory before anything
            // is sent; a null result is reported as lack of room.
            var simulated = SerpentFreight.PrepareManual(state, Player.m_localPlayer.GetInventory(), command);
            if (simulated == null) { Say("No room. Split the stack or free a slot."); return; }
            // pending is set before Request, so a Completed event for this request, even one
            // raised during the call, matches it.
            pending = command.Request; status.text = "Finishing a move...";
            if (!SerpentNetwork.Instance || !SerpentNetwork.Instance.Request(command))
            { pending = Guid.Empty; Say("No connection. Nothing was moved."); }
        }

        /// <summary>
        /// Fills the identity and revision fields shared by all commands; callers build one only
        /// after reading a state from the record.
        /// </summary>
        private SerpentNetwork.Command Command(SerpentNetwork.Action action, SerpentState s, ZDO record)
        {
            return new SerpentNetwork.Command
            {
                Request = Guid.NewGuid(), Action = action, Subject = record.m_uid,
                Session = session, Revision = s.Revision, SettingsRevision = s.SettingsRevision, Source = true
            };
        }

        private void Update()
        {
            Player player = Player.m_localPlayer; InventoryGui inv = InventoryGui.instance;
            // Closes when the worker or player is gone or dead, the inventory is hidden, or the
            // player is more than 15 m away (225 is 15 squared).
            if (!worker || !ZNet.instance || !player || player.IsDead() || worker.GetComponent<Character>().IsDead() ||
                !inv || !InventoryGui.IsVisible() || (player.transform.position - worker.transform.position).sqrMagnitude > 225f)
            { Destroy(gameObject); return; }
            ZDO record = worker && worker.View && worker.View.IsValid() ? worker.View.GetZDO() : null;
            SerpentState state = SerpentRecord.Read(record); if (state == null) return;
            // Runs before the 0.2 s throttle, so the lease is renewed even while a message holds
            // the display.
            if (Time.unscaledTime >= nextLease)
            { nextLease = Time.unscaledTime + 2f; SerpentNetwork.Instance?.Request(Command(SerpentNetwork.Action.Open, state, record)); }
            if (Time.unscaledTime < next) return; next = Time.unscaledTime + .2f;
            FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
            // Access needs an active lease that matches this session, this peer's UID, and the
            // player's id and ZDOID.
            leased = lease != null && lease.Active(SerpentNetwork.Now) && lease.Matches(session, ZNet.GetUID(),
                player.GetPlayerID(), player.GetZDOID());
            if (pending != Guid.Empty)
            {
                // A move ends only when the player's custom data, keyed by the worker identity,
                // holds this request id, and the state has moved past the shown revision and is no
                // longer pending. Until then the rest is skipped, so the projection is not rebuilt
                // mid-move.
                if (player.m_customData.TryGetValue("fenvelor.worker.transfer." + state.Identity.ToString("N"), out string done)
                    && done == pending.ToString("N") && state.Revision > revision && !state.Pending)
                { pending = Guid.Empty; CancelDrag(); }
                else { status.text = "Finishing a move..."; return; }
            }
            if (state.Revision != revision)
            {
                // Items are laid out in rows of ten by list order: item 12 goes to (2, 1). Any
                // drag is cancelled first because the dragged item object is replaced.
                var items = FarmCargo.Unpack(state.Cargo);
                CancelDrag();
                projection = new Inventory("Serpent cargo", null, 10, 5);
                for (int i = 0; i < items.Count; ++i)
                { items[i].m_gridPos = new Vector2i(i % 10, i / 10); projection.GetAllItems().Add(items[i]); }
                revision = state.Revision;
            }
            FarmInventoryPanel.RefreshGrid(grid, projection, inv.m_dragItem);
            // Uses the projection's height, so the window matches the row count.
            CargoWindow.Fit(transform, title, grid, null, status, projection.GetHeight(), Top);
            status.text = !leased ? "Waiting for access. Stay close."
                : state.Pending ? "Finishing a move..." : "";
        }

        /// <summary>
        /// Only a non-empty reason for the pending request ends it here; a reply with no reason
        /// leaves the request for Update to clear.
        /// </summary>
        private void Completed(Guid request, string reason)
        {
            if (pending != request || string.IsNullOrEmpty(reason)) return;
            pending = Guid.Empty; CancelDrag(); Say(reason);
        }
        private void Say(string text) { status.text = text; next = Time.unscaledTime + 2f; }

        private void CancelDrag()
        {
            InventoryGui inv = InventoryGui.instance;
            if (inv) { inv.SetupDragItem(null, null, 0); inv.HideSplitDialog(); }
        }

        /// <summary>
        /// Runs for both Destroy and DestroyImmediate. If the state can still be read, a Close
        /// command gives up the access. active is cleared only if it still points to this instance.
        /// </summary>
        private void OnDestroy()
        {
            if (SerpentNetwork.Instance) SerpentNetwork.Instance.Completed -= Completed;
            ZDO record = worker && worker.View && worker.View.IsValid() ? worker.View.GetZDO() : null;
            SerpentState state = SerpentRecord.Read(record);
            if (state != null) SerpentNetwork.Instance?.Request(Command(SerpentNetwork.Action.Close, state, record));
            CancelDrag();
            InventoryGui inv = InventoryGui.instance;
            if (inv) { inv.m_crafting.gameObject.SetActive(craftingVisible); inv.m_info.gameObject.SetActive(infoVisible); }
            if (active == this) active = null;
        }
    }
}
