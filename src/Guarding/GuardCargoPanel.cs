/*
 * Shows a guard worker's cargo in a window beside the player's inventory. Clicks and drags between
 * the two grids become network commands instead of local item moves. Harmony prefixes on
 * InventoryGui and Humanoid send selections into the window, hide the container panel and block
 * drops from the cargo copy. Open builds the panel and subscribes to completions. Update renews an
 * access lease every two seconds, polls the worker record every 0.2 seconds and rebuilds the local
 * copy whenever the record's revision changes. Only one move can be in flight at a time, and
 * OnDestroy sends Close and restores the panels it hid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Serpents;
using Fenvelor.Mining;
using Fenvelor.Fishing;
using Fenvelor.Upkeep;
using Fenvelor.Building;
using Fenvelor.Foraging;
using Fenvelor.Hauling;

namespace Fenvelor.Guarding
{
    internal sealed class GuardCargoPanel : MonoBehaviour
    {
        /// <summary>
        /// The one open panel. Open destroys any earlier one, and OnDestroy clears this only while
        /// it still points at the destroyed instance.
        /// </summary>
        private static GuardCargoPanel active;
        private static Harmony patches;
        private GuardSpirit worker;
        /// <summary>
        /// Starts at -1 so the first poll sees a different revision and builds the projection.
        /// </summary>
        private long revision = -1;
        private InventoryGrid grid;
        /// <summary>
        /// Local copy of the cargo unpacked from the worker record; the prefixes compare against it
        /// to tell which drags and drops started in the cargo.
        /// </summary>
        private Inventory projection;
        private Guid session;
        /// <summary>
        /// Request id of the command in flight, or Guid.Empty when none; every input path refuses
        /// new moves while it is set.
        /// </summary>
        private Guid pending;
        private bool leased;
        private bool craftingVisible;
        private bool infoVisible;
        /// <summary>
        /// Both timers use unscaled time, so polling and lease renewal continue while the game is
        /// paused.
        /// </summary>
        private float next;
        private float nextLease;
        private Text title;
        private Text status;
        private const float Top = 295f;
        private Button recover;
        internal static GuardSpirit SelectedSpirit => active ? active.worker : null;

        internal static void StartPatches()
        {
            patches = new Harmony("com.calnotro.fenvelor.guard.cargo");
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"),
                prefix: new HarmonyMethod(typeof(GuardCargoPanel), "SelectPrefix"));
            patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
                prefix: new HarmonyMethod(typeof(GuardCargoPanel), "ContainerPrefix"));
            // Every declared DropItem overload that returns bool gets the same prefix, which
            // checks its arguments generically.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(Humanoid)).Where(m => m.Name == "DropItem" && m.ReturnType == typeof(bool)))
                patches.Patch(m, prefix: new HarmonyMethod(typeof(GuardCargoPanel), "PreventDrop"));
        }

        internal static void StopPatches()
        {
            if (active) DestroyImmediate(active.gameObject);
            patches?.UnpatchSelf();
            patches = null;
        }

        internal static void Close()
        {
            if (active) DestroyImmediate(active.gameObject);
        }

        internal static void Open(GuardSpirit spirit)
        {
            if (!spirit || !InventoryGui.instance || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            // Closes the other cargo windows first so only one worker's cargo is shown at a time.
            FarmInventoryPanel.Close(); HaulerCargoPanel.Close(); GeneralCargoPanel.Close(); SerpentCargoPanel.Close(); MiningCargoPanel.Close();
            FishingCargoPanel.Close(); UpkeepCargoPanel.Close(); BuilderCargoPanel.Close();
            ForageCargoPanel.Close();
            if (active) DestroyImmediate(active.gameObject);
            InventoryGui inventory = InventoryGui.instance;
            // Opens the player inventory with no container, leaving the container area for this
            // panel.
            inventory.Show(null, 1);
            GameObject panel = FarmUI.Instance.CreateWoodpanel(FarmInventoryPanel.CargoParent(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(270, 90), 470, 410, false);
            panel.name = "Guard cargo";
            active = panel.AddComponent<GuardCargoPanel>();
            active.worker = spirit;
            active.session = Guid.NewGuid();
            // Remembers the visibility of the crafting and info panels so OnDestroy can restore it
            // after hiding them here.
            active.craftingVisible = inventory.m_crafting.gameObject.activeSelf;
            active.infoVisible = inventory.m_info.gameObject.activeSelf;
            inventory.m_crafting.gameObject.SetActive(false);
            inventory.m_info.gameObject.SetActive(false);
            active.Build(inventory.m_playerGrid);
            if (GuardNetwork.Instance) GuardNetwork.Instance.Completed += active.Completed;
        }

        private void Build(InventoryGrid template)
        {
            title = HaulerUI.Label(transform, "Hearthguard cargo", 0, 165, 420, 38, 27);
            grid = FarmInventoryPanel.CreateGrid(template, transform);
            grid.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 128);
            grid.m_onSelected = Selected;
            // A right-click counts as a split request.
            grid.m_onRightClick = delegate (InventoryGrid g, ItemDrop.ItemData i, Vector2i p) { Selected(g, i, p, InventoryGrid.Modifier.Split); };
            // Releasing over the grid while carrying an item acts as a click, which finishes a
            // drag that ends here.
            grid.m_onReleased = delegate (InventoryGrid g, ItemDrop.ItemData i, Vector2i p)
            { if (g && InventoryGui.instance.m_dragItem != null) Selected(g, i, p, InventoryGrid.Modifier.Select); };
            // A 5x1 placeholder that the first Update with a readable record replaces.
            projection = new Inventory("Guard cargo", null, 5, 1);
            recover = HaulerUI.Button(transform, "Take back kept items", 0, -99, 400, delegate { Recover(); }, 30);
            recover.gameObject.SetActive(false);
            status = HaulerUI.Label(transform, "Opening cargo...", 0, -153, 420, 62, 16);
            CargoWindow.Fit(transform, title, grid, recover, status, 1, Top);
        }

        /// <summary>
        /// While this panel is open, a real container takes over and closes the panel. Otherwise
        /// the vanilla container panel stays hidden and its update is skipped.
        /// </summary>
        private static bool ContainerPrefix(InventoryGui __instance)
        {
            if (!active) return true;
            if (__instance.m_currentContainer) { DestroyImmediate(active.gameObject); return true; }
            __instance.m_container.gameObject.SetActive(false);
            return false;
        }

        private static bool PreventDrop(object[] __args, ref bool __result)
        {
            // If any argument is the projection, the drop would come from the cargo copy, so it is
            // refused and the drag is cleared.
            if (!active || !__args.Any(a => a == active.projection)) return true;
            __result = false;
            active.CancelDrag();
            return false;
        }

        /// <summary>
        /// Parameters are taken by position. Grids other than the player's and this panel's pass
        /// through to vanilla. Plain clicks in the player grid reach vanilla only while no move is
        /// pending, which freezes the player's own inventory until the pending move settles.
        /// </summary>
        private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2, InventoryGrid.Modifier __3)
        {
            if (!active) return true;
            InventoryGui inventory = InventoryGui.instance;
            if (__0 != inventory.m_playerGrid && __0 != active.grid) return true;
            if (__0 != active.grid && inventory.m_dragInventory != active.projection &&
                __3 != InventoryGrid.Modifier.Move) return active.pending == Guid.Empty;
            active.Selected(__0, __1, __2, __3);
            return false;
        }

        private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position,
            InventoryGrid.Modifier modifier)
        {
            // Input is ignored until the lease matches this session and no move is pending.
            if (!leased || pending != Guid.Empty) return;
            InventoryGui inventory = InventoryGui.instance;
            if (modifier == InventoryGrid.Modifier.Drop) { CancelDrag(); return; }
            if (inventory.m_dragItem != null)
            {
                // Only two cross-grid drags count: player to cargo is a put, and cargo to player
                // is a take. Drags inside one grid are cancelled, so the cargo cannot be
                // reordered.
                if (inventory.m_dragInventory == Player.m_localPlayer.GetInventory() && from == grid)
                    Transfer(true, inventory.m_dragItem, inventory.m_dragAmount);
                else if (inventory.m_dragInventory == projection && from == inventory.m_playerGrid)
                    Transfer(false, inventory.m_dragItem, inventory.m_dragAmount);
                else CancelDrag();
                return;
            }
            if (item == null) return;
            // The Move modifier sends the whole stack, in a direction set by the grid it was
            // clicked in.
            if (modifier == InventoryGrid.Modifier.Move)
            { Transfer(from == inventory.m_playerGrid, item, item.m_stack); return; }
            // Otherwise the click picks the item up, with the split dialog when the stack has more
            // than one item.
            if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1)
                inventory.ShowSplitDialog(item, from.GetInventory());
            else inventory.SetupDragItem(item, from.GetInventory(), item.m_stack);
        }

        private void Transfer(bool put, ItemDrop.ItemData item, int amount)
        {
            // Indexes are offset by 5: projection item 0 is sent as 5. A put sends 4 because the
            // player's item is not in the projection.
            int index = projection.GetAllItems().IndexOf(item);
            if (!put && index < 0) { CancelDrag(); return; }
            Submit(put ? GuardNetwork.Action.Put : GuardNetwork.Action.Take, index + 5, amount,
                put ? item : null);
        }

        /// <summary>
        /// Takes back held items with index 0 and an unlimited amount.
        /// </summary>
        private void Recover() { Submit(GuardNetwork.Action.Take, 0, int.MaxValue, null); }

        private void Submit(GuardNetwork.Action action, int index, int amount, ItemDrop.ItemData item)
        {
            if (!leased || pending != Guid.Empty || amount <= 0) return;
            ZDO record = GuardRecord.For(worker);
            GuardState state = GuardRecord.Read(record);
            // Re-reads the record and rejects the move if its revision no longer matches the
            // projection or another move is in progress.
            if (state == null || state.Revision != revision || state.Pending)
            { CancelDrag(); Say("Inventory changed. Select the stack again."); return; }
            GuardNetwork.Command c = Command(action, state, record);
            c.Index = index; c.Amount = amount;
            // A put also carries the player's slot and the item's signature.
            if (item != null) { c.X = item.m_gridPos.x; c.Y = item.m_gridPos.y;
                c.Data = FarmWorkerInventory.Signature(item); }
            // A null result from Prepare is treated as no room, and nothing is sent.
            if (GuardInventory.Prepare(state, Player.m_localPlayer.GetInventory(), c) == null)
            { Say("No room. Split the stack or free a slot."); return; }
            // Pending is set before Request so a completion raised during the call can still match
            // it.
            pending = c.Request;
            status.text = "Finishing a move...";
            if (!GuardNetwork.Instance || !GuardNetwork.Instance.Request(c))
            { pending = Guid.Empty; Say("No connection. Nothing was moved."); }
        }

        private GuardNetwork.Command Command(GuardNetwork.Action action, GuardState s, ZDO record) =>
            new GuardNetwork.Command { Request = Guid.NewGuid(), Action = action, Subject = record.m_uid,
                WorkerToken = s.Worker, Session = session, Revision = s.Revision, Source = true };


        private void Update()
        {
            Player player = Player.m_localPlayer; InventoryGui inventory = InventoryGui.instance;
            // Closes when the worker or player is gone or dead, the inventory is hidden, or the
            // player is more than 8 units away (64 squared).
            if (!worker || !ZNet.instance || !player || player.IsDead()
                || worker.GetComponent<Character>().IsDead() || !inventory || !InventoryGui.IsVisible()
                || (player.transform.position - worker.transform.position).sqrMagnitude > 8f * 8f)
            { Destroy(gameObject); return; }
            ZDO record = GuardRecord.For(worker);
            GuardState s = GuardRecord.Read(record);
            if (s == null) return;
            // Open is re-sent every 2 seconds, separately from the 0.2 second poll below, to keep
            // the lease alive.
            if (Time.unscaledTime >= nextLease)
            { nextLease = Time.unscaledTime + 2f; GuardNetwork.Instance?.Request(Command(GuardNetwork.Action.Open, s, record)); }
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .2f;
            FarmWorkerInventory.Lease access = FarmWorkerInventory.ReadLease(record);
            // The lease counts only if it is active and matches this session, peer, player id and
            // player ZDO.
            leased = access != null && access.Active(GuardNetwork.Now) && access.Matches(session,
                ZNet.GetUID(), player.GetPlayerID(), player.GetZDOID());
            if (pending != Guid.Empty)
            {
                string handle;
                // A pending move clears only when the player's data for this worker records the
                // same request handle, the revision has advanced and the record is no longer
                // pending. Until then the redraw is skipped.
                if (player.m_customData.TryGetValue("fenvelor.worker.transfer." + s.Worker.ToString("N"),
                        out handle) && handle == pending.ToString("N") && s.Revision > revision && !s.Pending)
                { pending = Guid.Empty; CancelDrag(); }
                else { status.text = "Finishing a move..."; return; }
            }
            if (s.Revision != revision)
            {
                List<ItemDrop.ItemData> items = FarmCargo.Unpack(s.Cargo);
                // Any drag may hold an item from the old projection, so it is dropped before the
                // rebuild.
                CancelDrag();
                projection = new Inventory("Guard cargo", null, 5, Math.Max(10, items.Count) > 5 ? 2 : 1);
                for (int i = 0; i < items.Count; i++)
                { items[i].m_gridPos = new Vector2i(i % 5, i / 5); projection.GetAllItems().Add(items[i]); }
                revision = s.Revision;
            }
            FarmInventoryPanel.RefreshGrid(grid, projection, inventory.m_dragItem);
            // The recover button shows only while the record holds kept items, and it works only
            // with a lease and no pending move.
            recover.gameObject.SetActive(!FarmCargo.Empty(s.Held));
            recover.interactable = leased && !s.Pending;
            CargoWindow.Fit(transform, title, grid, recover, status, projection.GetHeight(), Top);
            status.text = !leased ? "Waiting for access. Stay close." : s.Pending ? "Finishing a move..." : "";
        }

        private void Completed(Guid request, string reason)
        {
            // Only failures of this panel's own request are handled here; success is noticed by
            // polling in Update.
            if (pending != request || string.IsNullOrEmpty(reason)) return;
            pending = Guid.Empty;
            CancelDrag();
            Say(reason);
        }

        /// <summary>
        /// Pushing the next poll back 2 seconds keeps the message from being overwritten at once.
        /// </summary>
        private void Say(string text) { status.text = text; next = Time.unscaledTime + 2f; }

        private void CancelDrag()
        {
            InventoryGui inventory = InventoryGui.instance;
            if (inventory) { inventory.SetupDragItem(null, null, 0); inventory.HideSplitDialog(); }
        }

        private void OnDestroy()
        {
            // Unsubscribes first, then sends Close when the record can still be read, so the lease
            // is released.
            if (GuardNetwork.Instance) GuardNetwork.Instance.Completed -= Completed;
            ZDO record = worker ? GuardRecord.For(worker) : null;
            GuardState s = GuardRecord.Read(record);
            if (s != null) GuardNetwork.Instance?.Request(Command(GuardNetwork.Action.Close, s, record));
            CancelDrag();
            InventoryGui inventory = InventoryGui.instance;
            if (inventory) { inventory.m_crafting.gameObject.SetActive(craftingVisible); inventory.m_info.gameObject.SetActive(infoVisible); }
            if (active == this) active = null;
        }
    }
}
