/*
 * Runs a cargo window that moves items between the local player's inventory and a spirit worker's
 * stored bags through network requests, never by editing the record directly. Open closes every
 * other cargo panel, shows the inventory screen with its crafting and info panes hidden, and
 * subscribes to request completions. Harmony prefixes send inventory selections, container updates
 * and drops to the open panel. Update renews an access lease, polls the worker record and rebuilds
 * a read-only projection whenever the record's revision changes. Submit sends one move at a time,
 * tracked by pending, which is cleared by a marker in player data or by a failure reason.
 * OnDestroy releases the lease and restores the hidden panes.
 */
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using Jotunn.Managers;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.General
{
    internal sealed class GeneralCargoPanel : MonoBehaviour
    {
        /// <summary>
        /// The one open panel; the static Harmony prefixes act only while it is set.
        /// </summary>
        private static GeneralCargoPanel active;
        private static Harmony patches;
        private GeneralSpirit worker;
        private InventoryGrid grid;
        private Inventory projection;
        /// <summary>
        /// bags, indices and originals are parallel to the projection's item list: entry n gives
        /// the source bag number, the item's position in that bag and the unpacked record item
        /// behind the clone shown at slot n.
        /// </summary>
        private readonly List<int> bags = new List<int>();
        private readonly List<int> indices = new List<int>();
        private readonly List<ItemDrop.ItemData> originals = new List<ItemDrop.ItemData>();
        private Guid session;
        /// <summary>
        /// Request id of the move in flight, or Guid.Empty; while set, new moves and player-grid
        /// clicks are refused.
        /// </summary>
        private Guid pending;
        /// <summary>
        /// Record revision the projection was built from; Submit refuses any move once the record
        /// has moved past it.
        /// </summary>
        private long revision = -1L;
        private bool leased, craftingVisible, infoVisible;
        /// <summary>
        /// next throttles polling and is pushed 2 seconds ahead by Say so a message stays readable;
        /// nextLease is when the next Open request goes out.
        /// </summary>
        private float next, nextLease;
        private Text title, status;
        private const float Top = 295f;
        private Button recover;
        internal static GeneralSpirit SelectedSpirit => active ? active.worker : null;

        /// <summary>
        /// Must run before Open for clicks and drops to reach the panel; StopPatches undoes it.
        /// </summary>
        internal static void StartPatches()
        {
            patches = new Harmony("com.calnotro.fenvelor.general.cargo");
            patches.Patch(
                AccessTools.Method(typeof(InventoryGui), "OnSelectedItem"),
                prefix: new HarmonyMethod(typeof(GeneralCargoPanel), nameof(SelectPrefix)));
            patches.Patch(
                AccessTools.Method(typeof(InventoryGui), "UpdateContainer"),
                prefix: new HarmonyMethod(typeof(GeneralCargoPanel), nameof(ContainerPrefix)));
            // Every declared Humanoid.DropItem overload returning bool is patched, since the
            // overloads are found by name and return type.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Humanoid))
                .Where(m => m.Name == "DropItem" && m.ReturnType == typeof(bool)))
                patches.Patch(method, prefix: new HarmonyMethod(typeof(GeneralCargoPanel), nameof(PreventDrop)));
        }

        internal static void StopPatches()
        {
            // The panel is closed before unpatching so it never stays open without its
            // redirection.
            Close();
            patches?.UnpatchSelf();
            patches = null;
        }

        internal static void Close()
        {
            // DestroyImmediate runs OnDestroy at once, so active is already cleared when this
            // returns.
            if (active) DestroyImmediate(active.gameObject);
            GeneralTrayPanel.Close();
        }

        internal static void Open(GeneralSpirit spirit)
        {
            if (!spirit || !InventoryGui.instance || GUIManager.IsHeadless()
                || !GUIManager.CustomGUIFront) return;
            // Only one cargo panel of any kind stays open, so each other kind is closed first.
            FarmInventoryPanel.Close();
            HaulerCargoPanel.Close();
            SerpentCargoPanel.Close();
            MiningCargoPanel.Close();
            if (active) DestroyImmediate(active.gameObject);
            GeneralTrayPanel.Close();
            InventoryGui gui = InventoryGui.instance;
            // Opens the inventory screen with no container attached.
            gui.Show(null, 1);
            GameObject root = FarmUI.Instance.CreateWoodpanel(
                FarmInventoryPanel.CargoParent(), new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new Vector2(270f, 90f), 470f, 410f, false);
            root.name = "General cargo";
            active = root.AddComponent<GeneralCargoPanel>();
            active.worker = spirit;
            active.session = Guid.NewGuid();
            active.nextLease = Time.unscaledTime + .25f;
            // Remembers whether each pane was visible before hiding it, so OnDestroy restores the
            // same state.
            active.craftingVisible = gui.m_crafting.gameObject.activeSelf;
            active.infoVisible = gui.m_info.gameObject.activeSelf;
            gui.m_crafting.gameObject.SetActive(false);
            gui.m_info.gameObject.SetActive(false);
            active.Build(gui.m_playerGrid);
            if (GeneralNetwork.Instance)
                GeneralNetwork.Instance.InventoryCompleted += active.Completed;
        }

        private void Build(InventoryGrid template)
        {
            title = HaulerUI.Label(transform, "Runekeeper cargo", 0f, 165f, 420f, 38f, 27);
            grid = FarmInventoryPanel.CreateGrid(template, transform);
            grid.transform.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(0f, 128f);
            grid.m_onSelected = Selected;
            // Right click works as a split, and releasing over the grid only counts while an item
            // is being dragged.
            grid.m_onRightClick = (g, i, p) =>
                Selected(g, i, p, InventoryGrid.Modifier.Split);
            grid.m_onReleased = (g, i, p) =>
            {
                if (g && InventoryGui.instance.m_dragItem != null)
                    Selected(g, i, p, InventoryGrid.Modifier.Select);
            };
            // Empty placeholder until Update builds the projection from the record.
            projection = new Inventory("General cargo", null, 5, 2);
            recover = HaulerUI.Button(transform, "Take back kept items",
                0f, -99f, 400f, () => Recover());
            recover.gameObject.SetActive(false);
            status = HaulerUI.Label(transform, "Opening cargo...",
                0f, -153f, 420f, 62f, 16);
            CargoWindow.Fit(transform, title, grid, recover, status, 2, Top);
        }

        private static bool ContainerPrefix(InventoryGui __instance)
        {
            // With the panel open and no real container, the vanilla container update is skipped
            // and its pane hidden; opening a real container instead closes the panel and lets the
            // vanilla code run.
            if (!active) return true;
            if (__instance.m_currentContainer)
            {
                DestroyImmediate(active.gameObject);
                return true;
            }
            __instance.m_container.gameObject.SetActive(false);
            return false;
        }

        private static bool PreventDrop(object[] __args, ref bool __result)
        {
            // Only drops whose arguments include the projection are blocked: it holds clones of
            // record items, so the drop returns false and the drag is cleared.
            if (!active || !__args.Any(a => a == active.projection)) return true;
            __result = false;
            active.CancelDrag();
            return false;
        }

        private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2,
            InventoryGrid.Modifier __3)
        {
            if (!active) return true;
            InventoryGui gui = InventoryGui.instance;
            if (__0 != gui.m_playerGrid && __0 != active.grid) return true;
            // Plain clicks on the player's own grid still work normally, but are swallowed while a
            // move is pending so the player inventory stays as Prepare measured it.
            if (__0 != active.grid && gui.m_dragInventory != active.projection &&
                __3 != InventoryGrid.Modifier.Move)
                return active.pending == Guid.Empty;
            active.Selected(__0, __1, __2, __3);
            return false;
        }

        private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position,
            InventoryGrid.Modifier modifier)
        {
            // With no lease or a move already pending, every click is ignored.
            if (!leased || pending != Guid.Empty) return;
            InventoryGui gui = InventoryGui.instance;
            if (modifier == InventoryGrid.Modifier.Drop)
            {
                CancelDrag();
                return;
            }
            if (gui.m_dragItem != null)
            {
                // A stack dragged from the player's inventory and released on the cargo grid is a
                // Put, and one dragged from the projection onto the player grid is a Take; any
                // other drop, such as within the same grid, is cancelled.
                if (gui.m_dragInventory == Player.m_localPlayer.GetInventory() && from == grid)
                    Transfer(true, gui.m_dragItem, gui.m_dragAmount);
                else if (gui.m_dragInventory == projection && from == gui.m_playerGrid)
                    Transfer(false, gui.m_dragItem, gui.m_dragAmount);
                else CancelDrag();
                return;
            }
            if (item == null) return;
            // A move-click moves the whole stack, and its direction comes from which grid was
            // clicked.
            if (modifier == InventoryGrid.Modifier.Move)
                Transfer(from == gui.m_playerGrid, item, item.m_stack);
            else if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1)
                gui.ShowSplitDialog(item, from.GetInventory());
            else gui.SetupDragItem(item, from.GetInventory(), item.m_stack);
        }

        private void Transfer(bool put, ItemDrop.ItemData item, int amount)
        {
            // A projection position lines up with bags, indices and originals because Update adds
            // items in the same order; for a Put the item comes from the player, so the index is
            // not used.
            int index = projection.GetAllItems().IndexOf(item);
            if (!put && index < 0)
            {
                CancelDrag();
                return;
            }
            Submit(put ? GeneralNetwork.Action.Put : GeneralNetwork.Action.Take,
                index, amount, item);
        }

        private void Recover()
        {
            // Index -1 with int.MaxValue asks Submit to take back the first held item from bag 0.
            Submit(GeneralNetwork.Action.Take, -1, int.MaxValue, null);
        }

        private void Submit(GeneralNetwork.Action action, int index, int amount,
            ItemDrop.ItemData item)
        {
            if (!leased || pending != Guid.Empty || amount <= 0) return;
            ZDO record = GeneralRecord.For(worker);
            GeneralState state = GeneralRecord.Read(record);
            // The state must match the revision the projection showed and have no move of its own
            // in progress; otherwise the selected stack may no longer exist.
            if (state == null || state.Revision != revision || state.Pending)
            {
                CancelDrag();
                Say("Inventory changed. Select the stack again.");
                return;
            }
            GeneralNetwork.Command command = Command(action, state, record);
            command.Amount = amount;
            if (action == GeneralNetwork.Action.Put)
            {
                // Picks the first of the three tasks that has a station, is not changing or being
                // removed, and whose recipe accepts the item for its ingredient. Task i maps to
                // bag 2i+1, so task 0 is bag 1 and task 2 is bag 5; with no match the bag is -1.
                command.Bag = Enumerable.Range(0, 3)
                    .Where(i => state.Tasks[i].Station != null &&
                        !state.Tasks[i].Changing && !state.Tasks[i].Removing)
                    .Where(i => GeneralRecipes.Accepts(
                        GeneralRecipes.Get(state.Tasks[i].Station.Resolve(), state.Tasks[i].Recipe),
                        state.Tasks[i].Ingredient, item))
                    .Select(i => i * 2 + 1)
                    .DefaultIfEmpty(-1)
                    .First();
                if (command.Bag < 0)
                {
                    CancelDrag();
                    Say("No assigned task accepts this ingredient.");
                    return;
                }
            }
            else if (index < 0)
            {
                command.Bag = 0;
                command.ItemIndex = 0;
                item = FarmCargo.Unpack(state.Held).FirstOrDefault();
            }
            else
            {
                // Takes use the original record item rather than its clone, whose grid position
                // was rewritten for display.
                command.Bag = bags[index];
                command.ItemIndex = indices[index];
                item = originals[index];
            }
            if (item != null)
            {
                command.X = item.m_gridPos.x;
                command.Y = item.m_gridPos.y;
                command.Data = FarmWorkerInventory.Signature(item);
            }
            // Dry run on a copy of the state against the player inventory; a null result means the
            // move would not fit, and nothing is sent.
            if (GeneralInventory.Prepare(state, state.Copy(), Player.m_localPlayer.GetInventory(),
                command) == null)
            {
                Say("No room. Split the stack or free a slot.");
                return;
            }
            // Set before sending so repeated clicks are refused, and cleared again if there is no
            // network or the request is refused.
            pending = command.Request;
            status.text = "Finishing a move...";
            if (!GeneralNetwork.Instance || !GeneralNetwork.Instance.Request(command))
            {
                pending = Guid.Empty;
                Say("No connection. Nothing was moved.");
            }
        }

        private GeneralNetwork.Command Command(GeneralNetwork.Action action,
            GeneralState state, ZDO record)
        {
            return new GeneralNetwork.Command
            {
                Request = Guid.NewGuid(), Action = action, Subject = record.m_uid,
                Worker = state.Worker, Session = session, Revision = state.Revision,
                SettingsRevision = state.SettingsRevision, Slot = 0,
                Station = state.Tasks[0].Station?.Id ?? Guid.Empty
            };
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            // The panel closes when the worker or player is missing or dead, the inventory is
            // hidden, or they are more than 8 metres apart (64 is 8 squared).
            if (!worker || !ZNet.instance || !player || player.IsDead() ||
                worker.GetComponent<Character>().IsDead() || !gui || !InventoryGui.IsVisible() ||
                (player.transform.position - worker.transform.position).sqrMagnitude > 64f)
            {
                Destroy(gameObject);
                return;
            }
            ZDO record = GeneralRecord.For(worker);
            GeneralState state = GeneralRecord.Read(record);
            if (state == null) return;
            if (Time.unscaledTime >= nextLease)
            {
                // The lease is renewed every 2 seconds, independently of the slower-to-reset poll
                // timer below.
                nextLease = Time.unscaledTime + 2f;
                GeneralNetwork.Instance?.Request(Command(
                    GeneralNetwork.Action.Open, state, record));
            }
            // Everything after this runs at most five times a second.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .2f;
            FarmWorkerInventory.Lease lease = FarmWorkerInventory.ReadLease(record);
            // Access counts only while the lease is active and matches this panel's session, this
            // peer and this player.
            leased = lease != null && lease.Active(GeneralNetwork.Now) &&
                lease.Matches(session, ZNet.GetUID(), player.GetPlayerID(), player.GetZDOID());
            if (pending != Guid.Empty)
            {
                string value;
                // The move counts as done once the player's data for this worker holds the pending
                // request id, the revision has passed the projection's, and the record is no
                // longer pending; until then the projection is not rebuilt.
                if (player.m_customData.TryGetValue(
                    "fenvelor.worker.transfer." + state.Worker.ToString("N"), out value) &&
                    value == pending.ToString("N") && state.Revision > revision && !state.Pending)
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
                // Bags 1 to 6 are flattened in order, and each clone is placed row-major in five
                // columns, so the eighth item (n=7) lands at (2,1).
                List<ItemDrop.ItemData> projected = new List<ItemDrop.ItemData>();
                bags.Clear();
                indices.Clear();
                originals.Clear();
                CancelDrag();
                for (int bag = 1; bag <= 6; bag++)
                {
                    List<ItemDrop.ItemData> saved = FarmCargo.Unpack(
                        GeneralInventory.Get(state, bag));
                    for (int item = 0; item < saved.Count; item++)
                    {
                        bags.Add(bag);
                        indices.Add(item);
                        originals.Add(saved[item]);
                        projected.Add(saved[item].Clone());
                    }
                }
                projection = new Inventory("General cargo", null, 5, 2);
                for (int item = 0; item < projected.Count; item++)
                {
                    projected[item].m_gridPos = new Vector2i(item % 5, item / 5);
                    projection.GetAllItems().Add(projected[item]);
                }
                revision = state.Revision;
            }
            // Refreshed on every poll so the dragged item is shown even when the revision has not
            // changed.
            FarmInventoryPanel.RefreshGrid(grid, projection, gui.m_dragItem);
            recover.gameObject.SetActive(!FarmCargo.Empty(state.Held));
            // Taking back kept items needs the lease and no move in progress on the record.
            recover.interactable = leased && !state.Pending;
            CargoWindow.Fit(transform, title, grid, recover, status, projection.GetHeight(), Top);
            // Any earlier message is replaced here, which is why Say delays the next poll.
            status.text = !leased ? "Waiting for access. Stay close."
                : state.Pending ? "Finishing a move..." : "";
        }

        private void Completed(Guid request, string reason)
        {
            // Only a reason for this panel's own pending request ends it here; success without a
            // reason is detected in Update.
            if (pending != request || string.IsNullOrEmpty(reason)) return;
            pending = Guid.Empty;
            CancelDrag();
            Say(reason);
        }

        private void Say(string text)
        {
            status.text = text;
            next = Time.unscaledTime + 2f;
        }

        private void CancelDrag()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui)
            {
                // Clearing the drag and split dialog drops references to items the projection may
                // replace.
                gui.SetupDragItem(null, null, 0);
                gui.HideSplitDialog();
            }
        }

        private void OnDestroy()
        {
            if (GeneralNetwork.Instance)
                GeneralNetwork.Instance.InventoryCompleted -= Completed;
            // A Close request, which lets the lease go, is sent only when the worker's state can
            // still be read.
            ZDO record = worker ? GeneralRecord.For(worker) : null;
            GeneralState state = GeneralRecord.Read(record);
            if (state != null)
                GeneralNetwork.Instance?.Request(Command(
                    GeneralNetwork.Action.Close, state, record));
            CancelDrag();
            InventoryGui gui = InventoryGui.instance;
            if (gui)
            {
                gui.m_crafting.gameObject.SetActive(craftingVisible);
                gui.m_info.gameObject.SetActive(infoVisible);
            }
            // Open may already have stored a new panel in active before this one is destroyed, so
            // the field is cleared only if it still points here.
            if (active == this) active = null;
        }
    }
}
