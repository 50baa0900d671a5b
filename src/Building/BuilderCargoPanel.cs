/*
 * Shows a builder spirit's cargo inside the game's inventory window and turns clicks and drags
 * into Put and Take commands sent through BuilderNetwork. One static active panel is opened by
 * Open and polls the worker's saved record in Update. It is torn down through Close, StopPatches
 * or its own Destroy, and its OnDestroy releases the access lease. The shown items are a local
 * projection, rebuilt whenever the record's revision changes, which the player never edits
 * directly. Only one move is in flight at a time, tracked by pending; it clears when the player's
 * custom data echoes its request id and the revision advances, or when Completed reports a failure
 * reason.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Building;

internal sealed class BuilderCargoPanel : MonoBehaviour
{
    /// <summary>
    /// Top edge handed to CargoWindow.Fit on every relayout, so the panel keeps its upper position
    /// as the row count changes.
    /// </summary>
    private const float Top = 295f;
    /// <summary>
    /// The one open panel; it is static so the Harmony prefixes, which have no instance, can reach
    /// it, and OnDestroy clears it only if it still points to that panel.
    /// </summary>
    private static BuilderCargoPanel active;
    private static Harmony patches;
    private BuilderSpirit worker;
    private InventoryGrid grid;
    private Inventory projection;
    /// <summary>
    /// Per-opening id that the lease must match; each new panel gets a fresh one, so an earlier
    /// panel's lease is not reused.
    /// </summary>
    private Guid session;
    /// <summary>
    /// Request id of the move awaiting its result, or Guid.Empty when there is none; while it is
    /// set, selections and submits are ignored.
    /// </summary>
    private Guid pending;
    /// <summary>
    /// Revision of the record the projection was built from; -1 forces a rebuild on the first
    /// Update that reads a record.
    /// </summary>
    private long revision = -1;
    /// <summary>
    /// True while the record's lease is active and matches this session, peer, player and
    /// character; Update recomputes it every 0.2 seconds.
    /// </summary>
    private bool leased;
    private bool craftingVisible, infoVisible;
    /// <summary>
    /// Unscaled-time deadlines: next throttles UI refresh and nextLease throttles lease renewal.
    /// </summary>
    private float next, nextLease;
    private Text title, status;
    private Button recover;

    internal static BuilderSpirit SelectedSpirit => active ? active.worker : null;

    /// <summary>
    /// Harmony prefix on InventoryGui.OnSelectedItem; returning false skips the game's own
    /// handling, and returning true lets it run.
    /// </summary>
    private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2,
        InventoryGrid.Modifier __3)
    {
        if (!active) return true;
        var gui = InventoryGui.instance;
        if (gui.m_playerGrid != __0 && __0 != active.grid) return true;
        // A click in the player grid that neither drops a projected item nor uses Move keeps the
        // game's normal handling, but is blocked while a move is pending.
        if (__0 != active.grid && gui.m_dragInventory != active.projection &&
            __3 != InventoryGrid.Modifier.Move)
            return active.pending == Guid.Empty;
        // Everything else that touches this panel's grid, or drops a projected item on the player
        // grid, is routed to Selected.
        active.Selected(__0, __1, __2, __3);
        return false;
    }

    private static bool ContainerPrefix(InventoryGui __instance)
    {
        if (!active) return true;
        if (__instance.m_currentContainer)
        {
            // Opening a real container takes over the window, so this panel closes and the game's
            // container view runs.
            UnityEngine.Object.DestroyImmediate(active.gameObject);
            return true;
        }
        // With no container open, the game's container panel stays hidden so it does not overlap
        // this one.
        __instance.m_container.gameObject.SetActive(false);
        return false;
    }

    private static bool PreventDrop(object[] __args, ref bool __result)
    {
        // A DropItem call is refused when any of its arguments is the projection, so projected
        // copies never leave as world items.
        if (!active || !__args.Any(a => a == active.projection)) return true;
        __result = false;
        active.CancelDrag();
        return false;
    }

    internal static void StartPatches()
    {
        patches = new Harmony("com.calnotro.fenvelor.builder.cargo");
        patches.Patch(AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"),
            new HarmonyMethod(typeof(BuilderCargoPanel), nameof(SelectPrefix)));
        patches.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
            new HarmonyMethod(typeof(BuilderCargoPanel), nameof(ContainerPrefix)));
        // Every bool-returning DropItem overload declared on Humanoid is patched, whatever its
        // parameters, because PreventDrop inspects only the argument array.
        foreach (var m in AccessTools.GetDeclaredMethods(typeof(Humanoid)).Where(m =>
                     m.Name == "DropItem" && m.ReturnType == typeof(bool)))
            patches.Patch(m, new HarmonyMethod(typeof(BuilderCargoPanel), nameof(PreventDrop)));
    }

    internal static void StopPatches()
    {
        if (active) UnityEngine.Object.DestroyImmediate(active.gameObject);
        // The panel is destroyed before unpatching, so its OnDestroy still sends Close.
        patches?.UnpatchSelf();
        patches = null;
    }

    internal static void Close()
    {
        if (active) UnityEngine.Object.DestroyImmediate(active.gameObject);
    }

    internal static void Open(BuilderSpirit spirit)
    {
        if (!spirit || !InventoryGui.instance || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
        // Only one cargo panel of any kind may be open at once, so every other kind is closed
        // first.
        FarmInventoryPanel.Close();
        HaulerCargoPanel.Close();
        General.GeneralCargoPanel.Close();
        Serpents.SerpentCargoPanel.Close();
        Mining.MiningCargoPanel.Close();
        Fishing.FishingCargoPanel.Close();
        Upkeep.UpkeepCargoPanel.Close();
        Foraging.ForageCargoPanel.Close();
        Guarding.GuardCargoPanel.Close();
        if (active) UnityEngine.Object.DestroyImmediate(active.gameObject);
        var gui = InventoryGui.instance;
        gui.Show(null, 1);
        var root = FarmUI.Instance.CreateWoodpanel(FarmInventoryPanel.CargoParent(), new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), new Vector2(270f, 90f), 470f, 410f, false);
        root.name = "Builder cargo";
        active = root.AddComponent<BuilderCargoPanel>();
        active.worker = spirit;
        active.session = Guid.NewGuid();
        // The crafting and info panels are hidden while this panel is shown; their earlier
        // visibility is kept for OnDestroy to restore.
        active.craftingVisible = gui.m_crafting.gameObject.activeSelf;
        active.infoVisible = gui.m_info.gameObject.activeSelf;
        gui.m_crafting.gameObject.SetActive(false);
        gui.m_info.gameObject.SetActive(false);
        active.Build(gui.m_playerGrid);
        if (BuilderNetwork.Instance) BuilderNetwork.Instance.Completed += active.Completed;
    }

    private void Build(InventoryGrid template)
    {
        title = HaulerUI.Label(transform, "Stonelayer cargo", 0f, 165f, 420f, 38f, 27);
        grid = FarmInventoryPanel.CreateGrid(template, transform);
        ((RectTransform)grid.transform).anchoredPosition = new Vector2(0f, 128f);
        grid.m_onSelected = Selected;
        grid.m_onRightClick = (g, i, p) => Selected(g, i, p, InventoryGrid.Modifier.Split);
        // Releasing the mouse over this grid while dragging counts as a Select click, so
        // drag-and-drop acts like click-to-place.
        grid.m_onReleased = (g, i, p) =>
        {
            if (g && InventoryGui.instance.m_dragItem != null) Selected(g, i, p, InventoryGrid.Modifier.Select);
        };
        // Placeholder until the first Update rebuilds it from the record.
        projection = new Inventory("Builder cargo", null, 5, 1);
        recover = HaulerUI.Button(transform, "Take back kept items", 0f, -99f, 400f, () => Recover(), 30f);
        recover.gameObject.SetActive(false);
        status = HaulerUI.Label(transform, "Opening cargo...", 0f, -153f, 420f, 62f, 16);
        CargoWindow.Fit(transform, title, grid, recover, status, 1, Top);
    }

    private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position,
        InventoryGrid.Modifier modifier)
    {
        // Input is ignored without a valid lease or while a move is in flight.
        if (!leased || pending != Guid.Empty) return;
        var gui = InventoryGui.instance;
        if (modifier == InventoryGrid.Modifier.Drop)
        {
            CancelDrag();
            return;
        }

        // A drag from the player inventory onto this grid is a Put, a drag of a projected item
        // onto the player grid is a Take, and any other combination just drops the drag.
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
        // Without a drag, Move sends the whole stack in the direction set by the clicked grid,
        // Split opens the split dialog for stacks above 1, and anything else picks the stack up.
        if (modifier == InventoryGrid.Modifier.Move)
            Transfer(from == gui.m_playerGrid, item, item.m_stack);
        else if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1)
            gui.ShowSplitDialog(item, from.GetInventory());
        else gui.SetupDragItem(item, from.GetInventory(), item.m_stack);
    }

    private void Transfer(bool put, ItemDrop.ItemData item, int amount)
    {
        // Projection position plus 5 becomes the command index: Prepare treats indices below 5 as
        // held slots and subtracts 5 for cargo, so projection item 2 becomes index 7 and reads
        // cargo[2]. For a put the item comes from the player inventory, the index is -1, and
        // Prepare finds the stack by grid position instead.
        var index = projection.GetAllItems().IndexOf(item);
        if (!put && index < 0)
        {
            CancelDrag();
            return;
        }

        Submit(put ? BuilderNetwork.Action.Put : BuilderNetwork.Action.Take,
            index + 5, amount, put ? item : null);
    }

    private void Recover()
    {
        // Index 0 with the largest amount asks Prepare for the whole first held stack, limited
        // only by what fits in the player inventory.
        Submit(BuilderNetwork.Action.Take, 0, int.MaxValue, null);
    }

    private void Submit(BuilderNetwork.Action action, int index, int amount, ItemDrop.ItemData item)
    {
        if (!leased || pending != Guid.Empty || amount <= 0) return;
        var record = BuilderRecord.For(worker);
        var s = BuilderRecord.Read(record);
        // The command carries the revision shown on screen, so a changed or busy record means the
        // player acted on stale items.
        if (s == null || s.Revision != revision || s.Pending)
        {
            CancelDrag();
            Say("Inventory changed. Select the stack again.");
            return;
        }

        var command = Command(action, s, record);
        command.Index = index;
        command.Amount = amount;
        if (item != null)
        {
            // A put identifies the player's stack by grid position plus an item signature, which
            // Prepare checks again before moving anything.
            command.X = item.m_gridPos.x;
            command.Y = item.m_gridPos.y;
            command.Data = FarmWorkerInventory.Signature(item);
        }

        // Runs the same planning locally as a dry run; a null plan means nothing would move, so no
        // request is sent.
        if (BuilderInventory.Prepare(s, Player.m_localPlayer.GetInventory(), command) == null)
        {
            Say("No room. Split the stack or free a slot.");
            return;
        }

        // Set before sending, so the request id is already known when a completion for it arrives.
        pending = command.Request;
        status.text = "Finishing a move...";
        if (!BuilderNetwork.Instance || !BuilderNetwork.Instance.Request(command))
        {
            pending = Guid.Empty;
            Say("No connection. Nothing was moved.");
        }
    }

    private BuilderNetwork.Command Command(BuilderNetwork.Action action, BuilderState s, ZDO record)
    {
        return new BuilderNetwork.Command
        {
            Request = Guid.NewGuid(), Action = action, Subject = record.m_uid, WorkerToken = s.Worker,
            Session = session, Revision = s.Revision, Source = true
        };
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        var gui = InventoryGui.instance;
        // Closes when the worker or player is gone or dead, the inventory window is hidden, or the
        // player is more than 8 units from the worker (compared squared, against 64).
        if (!worker || !ZNet.instance || !player || player.IsDead() || worker.GetComponent<Character>().IsDead() ||
            !gui || !InventoryGui.IsVisible() ||
            (player.transform.position - worker.transform.position).sqrMagnitude > 8f * 8f)
        {
            Destroy(gameObject);
            return;
        }

        var record = BuilderRecord.For(worker);
        var s = BuilderRecord.Read(record);
        if (s == null) return;
        // Every 2 seconds an Open command renews the lease; Execute extends a lease of the same
        // session and refuses while another session's lease is active.
        if (Time.unscaledTime >= nextLease)
        {
            nextLease = Time.unscaledTime + 2f;
            BuilderNetwork.Instance?.Request(Command(BuilderNetwork.Action.Open, s, record));
        }

        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.2f;
        var lease = FarmWorkerInventory.ReadLease(record);
        leased = lease != null && lease.Active(BuilderNetwork.Now) && lease.Matches(session, ZNet.GetUID(),
            player.GetPlayerID(), player.GetZDOID());
        if (pending != Guid.Empty)
        {
            // A move is finished only when the player's custom data under this worker's token
            // holds the pending request id and the record shows a newer revision that is not
            // pending; until then the status stays on the waiting message.
            if (!player.m_customData.TryGetValue("fenvelor.worker.transfer." + s.Worker.ToString("N"), out var seen) ||
                seen != pending.ToString("N"))
            {
                status.text = "Finishing a move...";
                return;
            }

            if (s.Revision <= revision || s.Pending)
            {
                status.text = "Finishing a move...";
                return;
            }

            pending = Guid.Empty;
            CancelDrag();
        }

        // A new revision throws away the old projection and any drag on it, then rebuilds from the
        // saved cargo.
        if (s.Revision != revision)
        {
            var carried = FarmCargo.Unpack(s.Cargo);
            CancelDrag();
            projection = new Inventory("Builder cargo", null, 5, Math.Max(10, carried.Count) > 5 ? 2 : 1);
            for (var i = 0; i < carried.Count; i++)
            {
                // Items are laid out row by row in five columns, so item 7 lands at column 2, row
                // 1.
                carried[i].m_gridPos = new Vector2i(i % 5, i / 5);
                projection.GetAllItems().Add(carried[i]);
            }

            revision = s.Revision;
        }

        FarmInventoryPanel.RefreshGrid(grid, projection, gui.m_dragItem);
        // The recover button appears only when the worker has held items, and works only with
        // access and no pending transaction.
        recover.gameObject.SetActive(!FarmCargo.Empty(s.Held));
        recover.interactable = leased && !s.Pending;
        CargoWindow.Fit(transform, title, grid, recover, status, projection.GetHeight(), Top);
        status.text = !leased ? "Waiting for access. Stay close." : s.Pending ? "Finishing a move..." : "";
    }

    private void Completed(Guid request, string reason)
    {
        // An empty reason means success, which Update detects through the record instead, so only
        // a failure of this panel's own request is handled here.
        if (pending != request || string.IsNullOrEmpty(reason)) return;
        pending = Guid.Empty;
        CancelDrag();
        Say(reason);
    }

    private void Say(string text)
    {
        status.text = text;
        // Delays the next refresh by 2 seconds, because each refresh rewrites the status and would
        // otherwise erase the message within 0.2 seconds.
        next = Time.unscaledTime + 2f;
    }

    private void CancelDrag()
    {
        var gui = InventoryGui.instance;
        if (gui)
        {
            gui.SetupDragItem(null, null, 0);
            gui.HideSplitDialog();
        }
    }

    private void OnDestroy()
    {
        if (BuilderNetwork.Instance) BuilderNetwork.Instance.Completed -= Completed;
        var record = worker ? BuilderRecord.For(worker) : null;
        var s = BuilderRecord.Read(record);
        // Sends Close so the lease is released at once rather than left to expire; this is skipped
        // when the worker or its record is gone.
        if (s != null) BuilderNetwork.Instance?.Request(Command(BuilderNetwork.Action.Close, s, record));
        CancelDrag();
        var gui = InventoryGui.instance;
        if (gui)
        {
            gui.m_crafting.gameObject.SetActive(craftingVisible);
            gui.m_info.gameObject.SetActive(infoVisible);
        }

        // Another panel may already have replaced active, and that one must not be cleared.
        if (active == this) active = null;
    }
}
