/*
 * Shows a hauler spirit's cargo as a 5-column grid next to the player's inventory and turns clicks
 * and drags between the two grids into Put and Take requests sent through HaulerNetwork. The
 * static patches route vanilla inventory selection, container updates and item drops to the one
 * open panel kept in `active`. `Update` renews an access lease every 2 seconds, refreshes the view
 * every 0.2 seconds, and rebuilds the local `projection` whenever the worker record's revision
 * changes. Only one move can be in flight: `pending` holds its request id until the player's
 * acknowledgement arrives or `Completed` reports a failure reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Hauling;

internal sealed class HaulerCargoPanel : MonoBehaviour
{
    private static HaulerCargoPanel active;
    private static Harmony patches;
    private HaulerSpirit worker;
    private InventoryGrid grid;
    private Inventory projection;
    private Guid session;
    private Guid pending;
    private bool leased;
    private bool craftingVisible, infoVisible;
    private float next, nextLease;
    private long revision = -1;
    private Text title, status;
    private const float Top = 295f;
    private Button recover;

    internal static HaulerSpirit SelectedSpirit => active ? active.worker : null;

    internal static void StartPatches()
    {
        // Patches are installed once here and removed in `StopPatches`, which also closes any open
        // panel so no prefix runs against a destroyed panel.
        patches = new Harmony("com.calnotro.fenvelor.hauler.cargo");
        patches.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem)),
            prefix: new HarmonyMethod(typeof(HaulerCargoPanel), nameof(SelectPrefix)));
        patches.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer)),
            prefix: new HarmonyMethod(typeof(HaulerCargoPanel), nameof(ContainerPrefix)));
        // Vanilla throws carried items away when a drag ends outside an inventory grid.
        // Our projection is deliberately not a player inventory, so veto vanilla's drop
        // for that inventory and cancel the drag instead.
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Humanoid))
            .Where(m => m.Name == nameof(Humanoid.DropItem) && m.ReturnType == typeof(bool)))
            patches.Patch(method, prefix: new HarmonyMethod(typeof(HaulerCargoPanel), nameof(PreventDrop)));
    }

    /// <summary>
    /// The panel is destroyed before unpatching, so its `OnDestroy` still sends Close and restores
    /// the vanilla crafting and info panes.
    /// </summary>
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

    /// <summary>
    /// Other cargo and farm panels are closed first so only one panel owns the shared `active` slot
    /// and the inventory GUI. The inventory is shown with no container, and the crafting and info
    /// panes are hidden; their earlier visibility is saved so `OnDestroy` can restore it.
    /// </summary>
    internal static void Open(HaulerSpirit spirit)
    {
        if (!spirit || !InventoryGui.instance || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
        FarmInventoryPanel.Close();
        global::Fenvelor.General.GeneralCargoPanel.Close();
        global::Fenvelor.Serpents.SerpentCargoPanel.Close();
        global::Fenvelor.Mining.MiningCargoPanel.Close();
        if (active) DestroyImmediate(active.gameObject);
        InventoryGui gui = InventoryGui.instance;
        gui.Show(null);
        GameObject root = FarmUI.Instance.CreateWoodpanel(FarmInventoryPanel.CargoParent(), new(0.5f, 0.5f), new(0.5f, 0.5f), new(270, 90), 470, 410, false);
        root.name = "Hauler cargo";
        active = root.AddComponent<HaulerCargoPanel>();
        active.worker = spirit;
        active.session = Guid.NewGuid();
        active.craftingVisible = gui.m_crafting.gameObject.activeSelf;
        active.infoVisible = gui.m_info.gameObject.activeSelf;
        gui.m_crafting.gameObject.SetActive(false); gui.m_info.gameObject.SetActive(false);
        active.Build(gui.m_playerGrid);
        if (HaulerNetwork.Instance) HaulerNetwork.Instance.InventoryCompleted += active.Completed;
    }

    /// <summary>
    /// Right-click is treated as a split. A release over the grid while an item is being dragged is
    /// treated as a drop onto it. The first 5x2 projection is only a placeholder: `revision` starts
    /// at -1, so the first record read with a different revision rebuilds it.
    /// </summary>
    private void Build(InventoryGrid template)
    {
        title = HaulerUI.Label(transform, "Haulwright cargo", 0, 165, 420, 38, 27);
        grid = FarmInventoryPanel.CreateGrid(template, transform);
        grid.transform.GetComponent<RectTransform>().anchoredPosition = new(0, 128);
        grid.m_onSelected = Selected;
        grid.m_onRightClick = (_, item, pos) => Selected(_, item, pos, InventoryGrid.Modifier.Split);
        grid.m_onReleased = (g, item, pos) => { if (g && InventoryGui.instance.m_dragItem != null) Selected(g, item, pos, InventoryGrid.Modifier.Select); };
        projection = new("Hauler cargo", null, 5, 2);
        recover = HaulerUI.Button(transform, "Take back kept items", 0, -99, 400, () => Recover());
        recover.gameObject.SetActive(false);
        status = HaulerUI.Label(transform, "Opening cargo...", 0, -153, 420, 62, 16);
        CargoWindow.Fit(transform, title, grid, recover, status, 2, Top);
    }

    /// <summary>
    /// While the panel is open, vanilla's container pane is hidden and its update is skipped. If
    /// the player opens a real container, the panel closes and vanilla takes over.
    /// </summary>
    private static bool ContainerPrefix(InventoryGui __instance)
    {
        if (!active) return true;
        if (__instance.m_currentContainer) { DestroyImmediate(active.gameObject); return true; }
        __instance.m_container.gameObject.SetActive(false);
        return false;
    }

    /// <summary>
    /// Applies to every bool-returning `Humanoid.DropItem` overload. The drop is vetoed only when
    /// one of its arguments is this panel's projection.
    /// </summary>
    private static bool PreventDrop(object[] __args, ref bool __result)
    {
        if (!active || !__args.Any(a => a == active.projection)) return true;
        __result = false;
        active.CancelDrag();
        return false;
    }

    /// <summary>
    /// Clicks on grids other than the player's and the panel's go straight to vanilla. A
    /// player-grid click that is not a Move and does not carry a projection item stays vanilla, but
    /// is swallowed while a move is pending so the inventory cannot change under the request.
    /// </summary>
    private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2, InventoryGrid.Modifier __3)
    {
        if (!active) return true;
        InventoryGui gui = InventoryGui.instance;
        if (__0 != gui.m_playerGrid && __0 != active.grid) return true;
        if (__0 != active.grid && gui.m_dragInventory != active.projection && __3 != InventoryGrid.Modifier.Move)
            return active.pending == Guid.Empty;
        active.Selected(__0, __1, __2, __3);
        return false;
    }

    /// <summary>
    /// With a drag under way, only two pairings are moves: player item dropped on the panel grid
    /// (Put), and projection item dropped on the player grid (Take). Any other pairing cancels the
    /// drag. Without a drag, Move transfers the whole stack toward the other grid, Split opens the
    /// split dialog for stacks above 1, and anything else starts dragging the full stack.
    /// </summary>
    private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position, InventoryGrid.Modifier modifier)
    {
        if (!leased || pending != Guid.Empty) return;
        InventoryGui gui = InventoryGui.instance;
        if (modifier == InventoryGrid.Modifier.Drop) { CancelDrag(); return; }
        if (gui.m_dragItem != null)
        {
            if (gui.m_dragInventory == Player.m_localPlayer.GetInventory() && from == grid)
                Transfer(true, gui.m_dragItem, gui.m_dragAmount);
            else if (gui.m_dragInventory == projection && from == gui.m_playerGrid)
                Transfer(false, gui.m_dragItem, gui.m_dragAmount);
            else CancelDrag();
            return;
        }
        if (item == null) return;
        if (modifier == InventoryGrid.Modifier.Move)
            Transfer(from == gui.m_playerGrid, item, item.m_stack);
        else if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1)
            gui.ShowSplitDialog(item, from.GetInventory());
        else gui.SetupDragItem(item, from.GetInventory(), item.m_stack);
    }

    /// <summary>
    /// A Take needs the item to be in the projection. A Put usually is not, so `index` is -1 and 4
    /// is sent. The slot index is always offset by 5 before submission.
    /// </summary>
    private void Transfer(bool put, ItemDrop.ItemData item, int amount)
    {
        int index = projection.GetAllItems().IndexOf(item);
        if (!put && index < 0) { CancelDrag(); return; }
        HaulerNetwork.Action action = put ? HaulerNetwork.Action.Put : HaulerNetwork.Action.Take;
        Submit(action, index + 5, amount, put ? item : null);
    }

    /// <summary>
    /// Asks to take everything at slot index 0; `int.MaxValue` makes the amount cover whatever is
    /// there.
    /// </summary>
    private void Recover() => Submit(HaulerNetwork.Action.Take, 0, int.MaxValue, null);

    /// <summary>
    /// Refuses to send when the record's revision no longer matches the one shown or another move
    /// is pending, so a stale grid never drives a move. `Prepare` returning null means the local
    /// inventory cannot hold the result. `pending` is set before `Request` and reset if sending
    /// fails, so a failed send never leaves the panel locked.
    /// </summary>
    private void Submit(HaulerNetwork.Action action, int index, int amount, ItemDrop.ItemData item)
    {
        if (!leased || pending != Guid.Empty || amount <= 0) return;
        ZDO record = HaulerRecord.For(worker);
        HaulerState state = HaulerRecord.Read(record);
        if (state == null || state.Revision != revision || state.Pending)
        {
            CancelDrag(); Say("Inventory changed. Select the stack again."); return;
        }
        HaulerNetwork.Command packet = Command(action, state, record);
        packet.Index = index; packet.Amount = amount;
        if (item != null)
        {
            packet.X = item.m_gridPos.x; packet.Y = item.m_gridPos.y;
            packet.Data = FarmWorkerInventory.Signature(item);
        }
        var delta = HaulerInventory.Prepare(state, Player.m_localPlayer.GetInventory(), packet);
        if (delta == null) { Say("No room. Split the stack or free a slot."); return; }
        pending = packet.Request; status.text = "Finishing a move...";
        if (!HaulerNetwork.Instance || !HaulerNetwork.Instance.Request(packet))
        { pending = Guid.Empty; Say("No connection. Nothing was moved."); }
    }

    private HaulerNetwork.Command Command(HaulerNetwork.Action action, HaulerState s, ZDO record) => new()
    {
        Request = Guid.NewGuid(),
        Action = action,
        Subject = record.m_uid,
        WorkerToken = s.Worker,
        Session = session,
        Revision = s.Revision,
        SettingsRevision = s.SettingsRevision,
        Source = true
    };

    /// <summary>
    /// The panel closes when the worker or player is gone or dead, the inventory is hidden, or the
    /// two are more than 8 units apart (squared distance 64).
    /// </summary>
    private void Update()
    {
        Player player = Player.m_localPlayer; InventoryGui gui = InventoryGui.instance;
        if (!worker || !ZNet.instance || !player || player.IsDead() || worker.GetComponent<Character>().IsDead()
            || !gui || !InventoryGui.IsVisible() || (player.transform.position - worker.transform.position).sqrMagnitude > 64)
        { Destroy(gameObject); return; }
        ZDO record = HaulerRecord.For(worker);
        HaulerState state = HaulerRecord.Read(record);
        if (state == null) return;
        // The Open request is sent every 2 seconds on its own timer, ahead of the 0.2 second
        // refresh gate. `Say` pushes `next` forward, which pauses the refresh but not the lease
        // renewal.
        if (Time.unscaledTime >= nextLease)
        {
            nextLease = Time.unscaledTime + 2;
            HaulerNetwork.Instance?.Request(Command(HaulerNetwork.Action.Open, state, record));
        }
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + .2f;

        // Access counts only while the lease is live and bound to this panel's session, this peer,
        // and this player and character.
        FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
        leased = lease != null && lease.Active(HaulerNetwork.Now)
            && lease.Matches(session, ZNet.GetUID(), player.GetPlayerID(), player.GetZDOID());
        // A pending move ends only when the player's custom data holds this request id under the
        // worker token, the record revision has advanced past the one shown, and the record is no
        // longer pending. Until then the rest of the refresh is skipped.
        if (pending != Guid.Empty)
        {
            if (player.m_customData.TryGetValue("fenvelor.worker.transfer." + state.Worker.ToString("N"), out string acknowledged)
                && acknowledged == pending.ToString("N") && state.Revision > revision && !state.Pending)
            { pending = Guid.Empty; CancelDrag(); }
            else { status.text = "Finishing a move..."; return; }
        }
        // Rows are chosen by the larger of slot capacity and item count: 3 slots with 4 items
        // gives 1 row, and 6 slots gives 2. Items are laid out in row order, so item 7 lands at
        // column 2, row 1. Any drag is cancelled first because it may refer to the replaced
        // inventory.
        if (state.Revision != revision)
        {
            List<ItemDrop.ItemData> detailed = FarmCargo.Unpack(state.Cargo);
            CancelDrag();
            projection = new("Hauler cargo", null, 5,
                Math.Max(HaulerAttachment.CargoSlots(state), detailed.Count) > 5 ? 2 : 1);
            for (int i = 0; i < detailed.Count; i++)
            {
                detailed[i].m_gridPos = new(i % 5, i / 5);
                projection.GetAllItems().Add(detailed[i]);
            }
            revision = state.Revision;
        }
        FarmInventoryPanel.RefreshGrid(grid, projection, gui.m_dragItem);
        recover.gameObject.SetActive(!FarmCargo.Empty(state.Held));
        recover.interactable = leased && !state.Pending;
        CargoWindow.Fit(transform, title, grid, recover, status, projection.GetHeight(), Top);
        status.text = !leased ? "Waiting for access. Stay close." : state.Pending ? "Finishing a move..." : "";
    }

    /// <summary>
    /// Only failures for this panel's own pending request are handled here. An empty reason is
    /// ignored, because success is detected by the acknowledgement check in `Update`.
    /// </summary>
    private void Completed(Guid request, string reason)
    {
        if (pending != request || string.IsNullOrEmpty(reason)) return;
        pending = Guid.Empty; CancelDrag(); Say(reason);
    }

    /// <summary>
    /// Setting `next` 2 seconds ahead keeps the message on screen before `Update` overwrites the
    /// status.
    /// </summary>
    private void Say(string text) { status.text = text; next = Time.unscaledTime + 2; }

    private void CancelDrag()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui) { gui.SetupDragItem(null, null, 0); gui.HideSplitDialog(); }
    }

    /// <summary>
    /// Unsubscribes, then sends Close while the worker record is still readable. `active` is
    /// cleared only if it still points here, because `Open` may already have installed a
    /// replacement.
    /// </summary>
    private void OnDestroy()
    {
        if (HaulerNetwork.Instance) HaulerNetwork.Instance.InventoryCompleted -= Completed;
        ZDO record = worker ? HaulerRecord.For(worker) : null;
        HaulerState state = HaulerRecord.Read(record);
        if (state != null) HaulerNetwork.Instance?.Request(Command(HaulerNetwork.Action.Close, state, record));
        CancelDrag();
        InventoryGui gui = InventoryGui.instance;
        if (gui)
        {
            gui.m_crafting.gameObject.SetActive(craftingVisible);
            gui.m_info.gameObject.SetActive(infoVisible);
        }
        if (active == this) active = null;
    }
}
