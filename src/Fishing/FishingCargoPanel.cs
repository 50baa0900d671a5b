/*
 * Shows a wood panel where the local player moves items between their own inventory and a fishing
 * spirit's cargo. The cargo is copied from the worker's ZDO into a local Inventory that exists
 * only for display and dragging. Open closes every other cargo panel, builds the grid and
 * subscribes to completion events. Harmony prefixes then route InventoryGui clicks, container
 * updates and drops through the one static active panel. Update renews an access lease, rebuilds
 * the copy when the stored revision changes, and closes the panel when the player or the worker is
 * gone. Each move goes out as one request, and no other move is accepted until that request is
 * confirmed or rejected.
 */
using System;
using System.Linq;
using System.Reflection;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using Fenvelor.Upkeep;
using Fenvelor.Guarding;
using Fenvelor.Foraging;
using Fenvelor.Building;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Fishing;

internal sealed class FishingCargoPanel : MonoBehaviour
{
    /// <summary>
    /// The one open panel; the static patches check it and pass through unchanged when it is null.
    /// </summary>
    private static FishingCargoPanel active;
    private static Harmony patches;
    private FishingSpirit worker;
    private InventoryGrid grid;
    /// <summary>
    /// Local copy of the cargo rebuilt from the stored state; it is not the real cargo, so any drop
    /// that passes it is blocked.
    /// </summary>
    private Inventory projection;
    /// <summary>
    /// Identifies this panel's lease in every command it sends.
    /// </summary>
    private Guid session;
    /// <summary>
    /// Request id of the move in flight, or Guid.Empty when none is waiting.
    /// </summary>
    private Guid pending;
    private bool leased, craftingVisible, infoVisible;
    /// <summary>
    /// Unscaled times for the next panel refresh and the next lease renewal.
    /// </summary>
    private float next, nextLease;
    /// <summary>
    /// Stored revision the projection was built from; -1 forces a rebuild on the first refresh.
    /// </summary>
    private long revision = -1;
    private Text title, status;
    private const float Top = 295f;
    private Button recover;

    internal static FishingSpirit SelectedSpirit => active ? active.worker : null;

    internal static void StartPatches()
    {
        patches = new Harmony("com.calnotro.fenvelor.fishing.cargo");
        patches.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem)),
            prefix: new HarmonyMethod(typeof(FishingCargoPanel), nameof(SelectPrefix)));
        patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
            prefix: new HarmonyMethod(typeof(FishingCargoPanel), nameof(ContainerPrefix)));
        // Every declared DropItem overload that returns bool is patched, so a drop from the
        // projection is stopped whichever overload the game calls.
        foreach (MethodInfo drop in AccessTools.GetDeclaredMethods(typeof(Humanoid))
                     .Where(m => m.Name == nameof(Humanoid.DropItem) && m.ReturnType == typeof(bool)))
        {
            patches.Patch(drop, prefix: new HarmonyMethod(typeof(FishingCargoPanel), nameof(PreventDrop)));
        }
    }

    internal static void StopPatches()
    {
        // DestroyImmediate runs OnDestroy at once, so the Close request and the pane restore
        // happen before the patches are removed.
        if (active)
        {
            Close();
        }

        patches?.UnpatchSelf();
        patches = null;
    }

    internal static void Close()
    {
        if (active)
        {
            DestroyImmediate(active.gameObject);
        }
    }

    internal static void Open(FishingSpirit spirit)
    {
        // Nothing opens without a spirit, an inventory screen and a front canvas, which also rules
        // out a headless server.
        if (!spirit || !InventoryGui.instance || GUIManager.IsHeadless() ||
            !GUIManager.CustomGUIFront)
        {
            return;
        }

        // Only one cargo panel of any kind may be open at a time.
        FarmInventoryPanel.Close();
        HaulerCargoPanel.Close();
        GeneralCargoPanel.Close(); SerpentCargoPanel.Close();
        MiningCargoPanel.Close();
        UpkeepCargoPanel.Close(); Foraging.ForageCargoPanel.Close(); GuardCargoPanel.Close();
        BuilderCargoPanel.Close();
        if (active)
        {
            DestroyImmediate(active.gameObject);
        }

        InventoryGui inventory = InventoryGui.instance;
        // Opening the inventory with no container leaves room for this panel beside the player
        // grid.
        inventory.Show(null);
        GameObject root = FarmUI.Instance.CreateWoodpanel(FarmInventoryPanel.CargoParent(),
            new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(270f, 90f), 470f, 410f, false);
        root.name = "Fishing cargo";
        active = root.AddComponent<FishingCargoPanel>();
        active.worker = spirit;
        active.session = Guid.NewGuid();
        // The crafting and info panes are hidden while the panel is open and set back to these
        // saved states in OnDestroy.
        active.craftingVisible = inventory.m_crafting.gameObject.activeSelf;
        active.infoVisible = inventory.m_info.gameObject.activeSelf;
        inventory.m_crafting.gameObject.SetActive(false);
        inventory.m_info.gameObject.SetActive(false);
        active.Build(inventory.m_playerGrid);
        if (FishingNetwork.Instance)
        {
            FishingNetwork.Instance.Completed += active.Completed;
        }
    }

    private void Build(InventoryGrid template)
    {
        title = HaulerUI.Label(transform, "Netcaster cargo", 0, 165, 420, 38, 27);
        grid = FarmInventoryPanel.CreateGrid(template, transform);
        grid.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 128f);
        grid.m_onSelected = Selected;
        // Right-clicks become splits, and releasing a dragged item over the grid acts as a drop
        // onto it; both go through the same Selected path as left-clicks.
        grid.m_onRightClick = delegate(InventoryGrid g, ItemDrop.ItemData i, Vector2i p)
        { Selected(g, i, p, InventoryGrid.Modifier.Split); };
        grid.m_onReleased = delegate(InventoryGrid g, ItemDrop.ItemData i, Vector2i p)
        { if (g && InventoryGui.instance.m_dragItem != null) Selected(g, i, p, InventoryGrid.Modifier.Select); };
        // Empty placeholder until the first refresh replaces it with the stored cargo.
        projection = new Inventory("Fishing cargo", null, 5, 1);
        recover = HaulerUI.Button(transform, "Take back kept items", 0, -99, 400, (Action)Recover);
        recover.gameObject.SetActive(false);
        status = HaulerUI.Label(transform, "Opening cargo...", 0, -153, 420, 62, 16);
        CargoWindow.Fit(transform, title, grid, recover, status, 1, Top);
    }

    /// <summary>
    /// Skips InventoryGui's container update while the panel is open; if a real container is open,
    /// the panel closes and the game handles the container as usual.
    /// </summary>
    private static bool ContainerPrefix(InventoryGui __instance)
    {
        if (!active)
        {
            return true;
        }

        if (__instance.m_currentContainer)
        {
            DestroyImmediate(active.gameObject);
            return true;
        }

        __instance.m_container.gameObject.SetActive(false);
        return false;
    }

    /// <summary>
    /// Any drop call that passes the projection is refused with a false result and the drag is
    /// cleared, so projected items never leave through a drop.
    /// </summary>
    private static bool PreventDrop(object[] __args, ref bool __result)
    {
        if (!active ||
            !__args.Any(a => ReferenceEquals(a, active.projection))) return true;
        __result = false;
        active.CancelDrag();
        return false;
    }

    /// <summary>
    /// A click on the player grid reaches the game only when it is not a Move and its drag did not
    /// come from the projection, and then only while no move is pending; every other click on
    /// either grid goes to Selected and the original is skipped.
    /// </summary>
    private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2,
        InventoryGrid.Modifier __3)
    {
        if (!active)
        {
            return true;
        }

        InventoryGui inventory = InventoryGui.instance;
        if (__0 != inventory.m_playerGrid && __0 != active.grid)
        {
            return true;
        }

        if (__0 != active.grid && inventory.m_dragInventory != active.projection &&
            __3 != InventoryGrid.Modifier.Move)
        {
            return active.pending == Guid.Empty;
        }

        active.Selected(__0, __1, __2, __3);
        return false;
    }

    private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position,
        InventoryGrid.Modifier modifier)
    {
        // All input is ignored without a lease or while a move awaits its answer.
        if (!leased || pending != Guid.Empty)
        {
            return;
        }

        InventoryGui inventory = InventoryGui.instance;
        if (modifier == InventoryGrid.Modifier.Drop)
        {
            CancelDrag();
            return;
        }

        // A drag from the player inventory dropped on this grid is a put, and a drag from the
        // projection dropped on the player grid is a take; any other pairing is cancelled.
        if (inventory.m_dragItem != null)
        {
            if (ReferenceEquals(inventory.m_dragInventory, Player.m_localPlayer.GetInventory()) &&
                from == grid)
            {
                Transfer(true, inventory.m_dragItem, inventory.m_dragAmount);
            }
            else if (ReferenceEquals(inventory.m_dragInventory, projection) &&
                     from == inventory.m_playerGrid)
            {
                Transfer(false, inventory.m_dragItem, inventory.m_dragAmount);
            }
            else
            {
                CancelDrag();
            }

            return;
        }

        if (item == null)
        {
            return;
        }

        // A Move click sends the whole stack: it puts from the player grid and takes from this
        // grid.
        if (modifier == InventoryGrid.Modifier.Move)
        {
            Transfer(from == inventory.m_playerGrid, item, item.m_stack); return;
        }

        // A split click on a stack of two or more opens the split dialog; any other click starts
        // dragging the whole stack.
        if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1)
        {
            inventory.ShowSplitDialog(item, from.GetInventory());
        }
        else
        {
            inventory.SetupDragItem(item, from.GetInventory(), item.m_stack);
        }
    }

    private void Transfer(bool put, ItemDrop.ItemData item, int amount)
    {
        // A take needs the item's slot in the projection; the index sent is that slot plus 5, so
        // slot 2 is sent as 7, while Recover sends 0.
        int source = projection.GetAllItems().IndexOf(item);
        if (!put && source < 0)
        {
            CancelDrag();
            return;
        }

        Submit(put ? FishingNetwork.Action.Put : FishingNetwork.Action.Take,
            source + 5, amount, put ? item : null);
    }

    private void Recover()
    {
        Submit(FishingNetwork.Action.Take, 0, int.MaxValue, null);
    }

    private void Submit(FishingNetwork.Action action, int index, int amount,
        ItemDrop.ItemData item)
    {
        // Also stops when the amount is zero or less.
        if (!leased || pending != Guid.Empty || amount <= 0)
        {
            return;
        }

        ZDO record = FishingRecord.For(worker);
        FishingState current = FishingRecord.Read(record);
        // A revision that differs from the one on screen, or a move still settling, means the
        // selection may be stale, so the drag is dropped and nothing is sent.
        if (current == null || current.Revision != revision || current.Pending)
        {
            CancelDrag();
            Say("Inventory changed. Select the stack again.");
            return;
        }

        FishingNetwork.Command command = Command(action, current, record);
        command.Index = index;
        command.Amount = amount;
        // A put also carries the item's grid position and its signature.
        if (item != null)
        {
            command.X = item.m_gridPos.x;
            command.Y = item.m_gridPos.y;
            command.Data = FarmWorkerInventory.Signature(item);
        }

        // A null result from Prepare is reported as lack of space, and nothing is sent.
        if (FishingInventory.Prepare(current, Player.m_localPlayer.GetInventory(), command) == null)
        {
            Say("No room. Split the stack or free a slot.");
            return;
        }

        // pending is set before sending and cleared again if the request cannot go out, so a
        // failed send does not lock the panel.
        pending = command.Request;
        status.text = "Finishing a move...";
        if (!FishingNetwork.Instance || !FishingNetwork.Instance.Request(command))
        {
            pending = Guid.Empty;
            Say("No connection. Nothing was moved.");
        }
    }

    /// <summary>
    /// Every command carries a fresh request id, this panel's session and the revision of the state
    /// it was built from.
    /// </summary>
    private FishingNetwork.Command Command(FishingNetwork.Action action, FishingState state,
        ZDO record) => new()
        {
            Request = Guid.NewGuid(), Action = action, Subject = record.m_uid,
            WorkerToken = state.Worker, Session = session, Revision = state.Revision,
            Source = true
        };

    private void Update()
    {
        Player player = Player.m_localPlayer;
        InventoryGui inventory = InventoryGui.instance;
        // The panel closes when either side dies, the inventory screen closes, or the player is
        // more than 8 m away (64 is the squared distance).
        if (!worker || !ZNet.instance || !player || player.IsDead() ||
            worker.GetComponent<Character>().IsDead() || !inventory || !InventoryGui.IsVisible() ||
            (player.transform.position - worker.transform.position).sqrMagnitude > 64f)
        {
            Destroy(gameObject);
            return;
        }

        ZDO record = FishingRecord.For(worker);
        FishingState state = FishingRecord.Read(record);
        if (state == null)
        {
            return;
        }

        if (Time.unscaledTime >= nextLease)
        {
            // The Open request is resent every 2 seconds to keep the lease alive; whether it holds
            // is read back from the record below.
            nextLease = Time.unscaledTime + 2f;
            FishingNetwork.Instance?.Request(Command(FishingNetwork.Action.Open, state, record));
        }

        if (Time.unscaledTime < next)
        {
            return;
        }

        // The rest runs at most every 0.2 s, or 2 s after Say has set a message.
        next = Time.unscaledTime + .2f;
        FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
        leased = lease != null && lease.Active(FishingNetwork.Now) &&
                 lease.Matches(session, ZNet.GetUID(), player.GetPlayerID(), player.GetZDOID());
        if (pending != Guid.Empty)
        {
            string token;
            // A pending move counts as finished only when the player's data holds its token for
            // this worker and the record shows a newer, settled revision; until then the
            // projection is not rebuilt.
            if (player.m_customData.TryGetValue("fenvelor.worker.transfer." + state.Worker.ToString("N"),
                    out token) && token == pending.ToString("N") && state.Revision > revision &&
                !state.Pending)
            {
                pending = Guid.Empty;
                CancelDrag();
            }
            else
            {
                status.text = "Finishing a move...";
                return;
            }
        }

        if (state.Revision != revision)
        {
            // Items are laid out row by row in five columns, so the item at index 7 lands at
            // column 2, row 1.
            var items = FarmCargo.Unpack(state.Cargo);
            CancelDrag();
            projection = new Inventory("Fishing cargo", null, 5,
                Math.Max(10, items.Count) > 5 ? 2 : 1);
            for (int i = 0; i < items.Count; i++)
            {
                items[i].m_gridPos = new Vector2i(i % 5, i / 5);
                projection.GetAllItems().Add(items[i]);
            }

            revision = state.Revision;
        }

        FarmInventoryPanel.RefreshGrid(grid, projection, inventory.m_dragItem);
        // The recover button appears whenever held items remain, and it works only with a lease
        // and no move in progress.
        recover.gameObject.SetActive(!FarmCargo.Empty(state.Held));
        recover.interactable = leased && !state.Pending;
        CargoWindow.Fit(transform, title, grid, recover, status, projection.GetHeight(), Top);
        status.text = !leased ? "Waiting for access. Stay close." :
            state.Pending ? "Finishing a move..." : "";
    }

    /// <summary>
    /// Only a rejection with a reason for the current request is handled here; a success is picked
    /// up in Update through the transfer token.
    /// </summary>
    private void Completed(Guid request, string reason)
    {
        if (pending != request || string.IsNullOrEmpty(reason))
        {
            return;
        }

        pending = Guid.Empty;
        CancelDrag();
        Say(reason);
    }

    private void Say(string text)
    {
        status.text = text;
        // Delaying the next refresh keeps the message on screen for 2 seconds before Update
        // overwrites it.
        next = Time.unscaledTime + 2f;
    }

    private void CancelDrag()
    {
        // Clears any dragged item and open split dialog so nothing from the projection stays in
        // the player's hand.
        InventoryGui inventory = InventoryGui.instance;
        if (inventory)
        {
            inventory.SetupDragItem(null, null, 0);
            inventory.HideSplitDialog();
        }
    }

    /// <summary>
    /// Unsubscribes, releases the lease with a Close request while the record can still be read,
    /// and restores the panes hidden by Open.
    /// </summary>
    private void OnDestroy()
    {
        if (FishingNetwork.Instance)
        {
            FishingNetwork.Instance.Completed -= Completed;
        }

        ZDO record = worker ? FishingRecord.For(worker) : null;
        FishingState state = FishingRecord.Read(record);
        if (state != null)
        {
            FishingNetwork.Instance?.Request(Command(FishingNetwork.Action.Close, state, record));
        }

        CancelDrag();
        InventoryGui inventory = InventoryGui.instance;
        if (inventory)
        {
            inventory.m_crafting.gameObject.SetActive(craftingVisible);
            inventory.m_info.gameObject.SetActive(infoVisible);
        }

        // Clears the static only if it still points at this panel.
        if (active == this)
        {
            active = null;
        }
    }
}
