/*
 * Shows one Unity panel listing up to ten items from a crafting station's ingredient tray, and
 * turns a click on an item into a request to move it to the worker's cargo. Open closes the other
 * cargo panels and any earlier tray, opens the inventory GUI, hides its crafting and info sections
 * and builds the panel. Update then checks every frame that the panel should stay open, renews a
 * lease by sending an Open command every two seconds, and rebuilds the grid when a revision
 * changes. Clicks map a displayed copy back to the unpacked original by index. OnDestroy sends
 * Close and restores the hidden GUI sections.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.General
{
    internal sealed class GeneralTrayPanel : MonoBehaviour
    {
        /// <summary>
        /// The one open tray panel; Open replaces it, and OnDestroy clears it only while it still
        /// points at that instance.
        /// </summary>
        private static GeneralTrayPanel active;
        private GeneralSpirit worker;
        private ZDO record;
        private GeneralState state;
        private int slot;
        private Guid stationContext;
        /// <summary>
        /// A new value is made on each Open and sent with every command from this panel.
        /// </summary>
        private Guid session;
        private InventoryGrid grid;
        private Inventory items;
        private Text status;
        /// <summary>
        /// Unpacked tray items in display order; entry i belongs to the clone at grid slot i, so
        /// Clicked can send the original instead of the displayed copy.
        /// </summary>
        private readonly List<ItemDrop.ItemData> originals = new List<ItemDrop.ItemData>();
        private uint trayRevision;
        private long inventoryRevision = -1;
        private bool built;
        private bool hasTray;
        private bool craftingVisible;
        private bool infoVisible;
        /// <summary>
        /// Time for the next 0.2 second refresh; nextLease is the time of the next lease renewal.
        /// </summary>
        private float next;
        private float nextLease;

        internal static GeneralSpirit SelectedSpirit { get { return active ? active.worker : null; } }

        internal static void Close()
        {
            if (active) DestroyImmediate(active.gameObject);
        }

        internal static void Open(GeneralSpirit spirit, ZDO record, int slot, Guid station)
        {
            // Returns without doing anything when running headless or when there is no custom GUI
            // front layer to parent the panel to.
            if (!spirit || record == null || !InventoryGui.instance ||
                GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
            FarmInventoryPanel.Close();
            HaulerCargoPanel.Close();
            SerpentCargoPanel.Close();
            MiningCargoPanel.Close();
            GeneralCargoPanel.Close();
            Close();
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null, 1);
            GameObject root = FarmUI.Instance.CreateWoodpanel(
                FarmInventoryPanel.CargoParent(), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(270f, 90f), 470f, 410f, false);
            root.name = "General tray";
            active = root.AddComponent<GeneralTrayPanel>();
            active.worker = spirit;
            active.record = record;
            active.slot = slot;
            active.stationContext = station;
            active.session = Guid.NewGuid();
            // The first lease Open goes out about a quarter second after opening, and later ones
            // every two seconds.
            active.nextLease = Time.unscaledTime + .25f;
            // Visibility is recorded before hiding so that OnDestroy can put both sections back as
            // they were.
            active.craftingVisible = gui.m_crafting.gameObject.activeSelf;
            active.infoVisible = gui.m_info.gameObject.activeSelf;
            gui.m_crafting.gameObject.SetActive(false);
            gui.m_info.gameObject.SetActive(false);
            active.Build(gui.m_playerGrid);
        }

        private void Build(InventoryGrid template)
        {
            GameObject station = Station()?.Resolve();
            Text title = HaulerUI.Label(transform, (station ? GeneralStations.Name(station) : "Station") + " tray",
                0f, 165f, 420f, 38f, 27);
            grid = FarmInventoryPanel.CreateGrid(template, transform);
            ((RectTransform)grid.transform).anchoredPosition = new Vector2(0f, 128f);
            grid.m_onSelected = (from, item, position, mode) => Clicked(item);
            grid.m_onRightClick = (from, item, position) => Clicked(item);
            // Placeholder until the first Rebuild; 5 by 2 gives the ten slots that Rebuild fills.
            items = new Inventory("Station tray", null, 5, 2);
            status = HaulerUI.Label(transform, "Opening tray...", 0f, -153f, 420f, 62f, 16);
            CargoWindow.Fit(transform, title, grid, null, status, 2, 295f);
        }

        private GeneralLink Station()
        {
            GeneralState read = GeneralRecord.Read(record);
            // Gives null when slot is outside Tasks, and Build then uses "Station" in the title.
            return read != null && slot >= 0 && slot < read.Tasks.Length ? read.Tasks[slot].Station : null;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            // State is read again each frame, so Clicked and Send always use the latest copy.
            state = record != null && record.IsValid() ? GeneralRecord.Read(record) : null;
            GeneralLink link = state?.Tasks[slot].Station;
            ZDO stationZdo = link?.ResolveZdo();
            // The panel closes if the worker or player is gone or dead, the slot now links to a
            // different station than the one given to Open, a container is open, or the player is
            // more than 8 metres from the station (64 is the squared distance).
            if (!worker || !ZNet.instance || !player || player.IsDead() ||
                worker.GetComponent<Character>().IsDead() || state == null || link == null ||
                link.Id != stationContext || stationZdo == null || !gui || !InventoryGui.IsVisible() ||
                gui.m_currentContainer || (player.transform.position - stationZdo.GetPosition()).sqrMagnitude > 64f)
            {
                // Destroy leads to OnDestroy, which sends Close because state was read this frame.
                Destroy(gameObject);
                return;
            }
            if (Time.unscaledTime >= nextLease)
            {
                nextLease = Time.unscaledTime + 2f;
                Send(GeneralNetwork.Action.Open);
            }
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .2f;
            // Rebuilds on the first pass and whenever the station ZDO's data revision or the
            // record's revision differs from the values stored at the last rebuild.
            if (!built || trayRevision != stationZdo.DataRevision || inventoryRevision != state.Revision)
                Rebuild(link, stationZdo);
            FarmInventoryPanel.RefreshGrid(grid, items, null);
            status.text = !hasTray ? "No ingredient tray at this station." :
                state.Pending ? "Finishing a move..." : "Click an item to move it to the Runekeeper's cargo.";
        }

        private void Rebuild(GeneralLink link, ZDO z)
        {
            built = true;
            trayRevision = z.DataRevision;
            inventoryRevision = state.Revision;
            GameObject station = link.Resolve();
            hasTray = station && station.GetComponent<CraftingStation>();
            // A fresh inventory on each rebuild means items taken from the tray disappear from the
            // grid.
            items = new Inventory("Station tray", null, 5, 2);
            originals.Clear();
            grid.gameObject.SetActive(hasTray);
            if (!hasTray) return;
            List<ItemDrop.ItemData> saved = FarmCargo.Unpack(GeneralRecord.Tray(z));
            // At most ten items are shown, and any beyond that are left out; for example, i = 7
            // gives grid position (7 % 5, 7 / 5) = (2, 1).
            for (int i = 0; i < saved.Count && i < 10; i++)
            {
                originals.Add(saved[i]);
                ItemDrop.ItemData display = saved[i].Clone();
                display.m_gridPos = new Vector2i(i % 5, i / 5);
                items.GetAllItems().Add(display);
            }
        }

        private void Clicked(ItemDrop.ItemData item)
        {
            // Clicks are ignored while a move is still pending.
            if (item == null || state == null || state.Pending || items == null) return;
            // IndexOf finds the clone by reference, and its index matches originals because
            // Rebuild fills both lists in the same order.
            int index = items.GetAllItems().IndexOf(item);
            if (index >= 0 && index < originals.Count)
                Send(GeneralNetwork.Action.RetrieveTray, index, originals[index]);
        }

        private void Send(GeneralNetwork.Action action, int index = 0, ItemDrop.ItemData item = null)
        {
            if (state == null || record == null || !GeneralNetwork.Instance) return;
            var command = new GeneralNetwork.Command
            {
                Action = action,
                Subject = record.m_uid,
                Worker = state.Worker,
                Session = session,
                SettingsRevision = state.SettingsRevision,
                Slot = slot,
                Station = stationContext,
                AtStation = true,
                ItemIndex = index
            };
            // Attaches the original's signature and its saved grid position, not the display
            // position.
            if (item != null)
            {
                command.Data = FarmWorkerInventory.Signature(item);
                command.X = item.m_gridPos.x;
                command.Y = item.m_gridPos.y;
            }
            GeneralNetwork.Instance.Request(command);
        }

        private void OnDestroy()
        {
            // Close is sent only if state was read, so a panel destroyed before its first Update
            // sends nothing.
            if (state != null) Send(GeneralNetwork.Action.Close);
            InventoryGui gui = InventoryGui.instance;
            if (gui)
            {
                gui.m_crafting.gameObject.SetActive(craftingVisible);
                gui.m_info.gameObject.SetActive(infoVisible);
            }
            if (active == this) active = null;
        }
    }
}
