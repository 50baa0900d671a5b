/*
 * Shows a forage spirit's cargo as an inventory window beside the player's grid, and turns clicks,
 * drags and drops on it into networked commands instead of moving items directly. Open builds the
 * panel and hides crafting and info. Update renews an access lease every two seconds, polls the
 * shared record every 0.2 seconds, and rebuilds a local projection inventory whenever the record's
 * revision changes. Moves go through Selected, Transfer and Submit, which dry-runs
 * ForageInventory.Prepare before sending, and only one request may be pending at a time. Harmony
 * prefixes stop the game's own selection, container and drop code from acting on the projection.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;

namespace Fenvelor.Foraging;

internal sealed class ForageCargoPanel : MonoBehaviour {
  /// <summary>
  /// The one open panel. Open, Close and the static prefixes all act through it.
  /// </summary>
  private static ForageCargoPanel active;
  internal static ForageSpirit SelectedSpirit => active ? active.worker : null;
  private static Harmony patches;
  private ForageSpirit worker;
  private InventoryGrid grid;
  private Inventory projection;
  /// <summary>
  /// session identifies this window in lease and command records. pending is the id of the request
  /// in flight, or Guid.Empty when there is none.
  /// </summary>
  private Guid session, pending;
  private bool leased, craftingVisible, infoVisible;
  private float next, nextLease;
  private Text title, status;
  private const float Top = 295f;
  private Button recover;

  internal static void StartPatches() {
    patches = new Harmony("com.calnotro.fenvelor.forage.cargo");
    var select = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem));
    patches.Patch(select, prefix: new HarmonyMethod(typeof(ForageCargoPanel), nameof(SelectPrefix)));
    patches.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer)), prefix: new HarmonyMethod(typeof(ForageCargoPanel), nameof(ContainerPrefix)));
    // Every bool-returning DropItem overload declared on Humanoid is patched, so projection items
    // cannot reach the world through any of them.
    foreach (var method in AccessTools.GetDeclaredMethods(typeof(Humanoid)).Where(m => m.Name == "DropItem" && m.ReturnType == typeof(bool))) {
      patches.Patch(method, prefix: new HarmonyMethod(typeof(ForageCargoPanel), nameof(PreventDrop)));
    }
  }

  internal static void StopPatches() {
    if (active) DestroyImmediate(active.gameObject);
    patches?.UnpatchSelf();
    patches = null;
  }

  internal static void Close() { if (active) DestroyImmediate(active.gameObject); }
  internal static void Open(ForageSpirit spirit) {
    // Does nothing without a spirit or the inventory GUI, on a headless instance, or when the
    // custom GUI root is missing.
    if (!spirit || !InventoryGui.instance || GUIManager.IsHeadless() || !GUIManager.CustomGUIFront) return;
    // Only one worker cargo panel may be open, so each other kind is closed first.
    FarmInventoryPanel.Close(); HaulerCargoPanel.Close();
    Fenvelor.General.GeneralCargoPanel.Close(); Fenvelor.Serpents.SerpentCargoPanel.Close();
    Fenvelor.Mining.MiningCargoPanel.Close(); Fenvelor.Fishing.FishingCargoPanel.Close();
    Fenvelor.Upkeep.UpkeepCargoPanel.Close(); Fenvelor.Building.BuilderCargoPanel.Close();
    Fenvelor.Guarding.GuardCargoPanel.Close();
    if (active) DestroyImmediate(active.gameObject);
    var gui = InventoryGui.instance;
    gui.Show(null, 1);
    var bag = FarmUI.Instance.CreateWoodpanel(FarmInventoryPanel.CargoParent(), new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(270,90), 470, 410, false);
    bag.name = "Forage cargo"; active = bag.AddComponent<ForageCargoPanel>(); active.worker = spirit; active.session = Guid.NewGuid();
    // The current visibility is saved so OnDestroy can restore it.
    active.craftingVisible = gui.m_crafting.gameObject.activeSelf; active.infoVisible = gui.m_info.gameObject.activeSelf;
    gui.m_crafting.gameObject.SetActive(false); gui.m_info.gameObject.SetActive(false);
    active.Build(gui.m_playerGrid);
    // Unsubscribed again in OnDestroy.
    if (ForageNetwork.Instance) ForageNetwork.Instance.Completed += active.Completed;
  }

  private void Build(InventoryGrid template) {
    title = HaulerUI.Label(transform, "Wildbringer cargo", 0, 165, 420, 38, 27);
    grid = FarmInventoryPanel.CreateGrid(template, transform); grid.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 128);
    grid.m_onSelected = Selected; grid.m_onRightClick = (_, item, pos) => Selected(_, item, pos, InventoryGrid.Modifier.Split);
    // A drag released over the grid counts as a Select, so dropping a dragged stack there
    // completes the move.
    grid.m_onReleased = (g, item, pos) => { if (g && InventoryGui.instance.m_dragItem != null) Selected(g, item, pos, InventoryGrid.Modifier.Select); };
    // This 5x1 projection is a placeholder until Update sees the first revision. The recover
    // button stays hidden until held items exist.
    projection = new Inventory("Forage cargo", null, 5, 1); recover = HaulerUI.Button(transform, "Take back kept items", 0, -99, 400, () => Recover(), 30f);
    recover.gameObject.SetActive(false);
    status = HaulerUI.Label(transform, "Opening cargo...", 0, -153, 420, 62, 16);
    CargoWindow.Fit(transform, title, grid, recover, status, 1, Top);
  }

  /// <summary>
  /// While the panel is open, the game's container view is hidden and its update is skipped. If a
  /// real container gets opened, the panel closes and the game continues normally.
  /// </summary>
  private static bool ContainerPrefix(InventoryGui __instance) {
    if (!active) return true;
    if (__instance.m_currentContainer) { DestroyImmediate(active.gameObject); return true; }
    __instance.m_container.gameObject.SetActive(false); return false;
  }

  private static bool PreventDrop(object[] __args, ref bool __result) {
    // Only drops whose arguments include the projection are blocked; the drop reports failure and
    // the drag is cleared.
    if (!active || !__args.Any(a => a == active.projection)) return true;
    __result = false; active.CancelDrag(); return false;
  }

  /// <summary>
  /// Returning true lets the game handle the click. Clicks on other grids pass through untouched.
  /// </summary>
  private static bool SelectPrefix(InventoryGrid __0, ItemDrop.ItemData __1, Vector2i __2, InventoryGrid.Modifier __3) {
    if (!active) return true;
    var gui = InventoryGui.instance;
    if (__0 != gui.m_playerGrid && __0 != active.grid) return true;
    // Plain clicks on the player's own grid stay with the game, but are swallowed while a move is
    // pending. Drags from the projection and Move clicks are handled here.
    if (__0 != active.grid && gui.m_dragInventory != active.projection && __3 != InventoryGrid.Modifier.Move)
      return active.pending == Guid.Empty;
    active.Selected(__0, __1, __2, __3); return false;
  }

  /// <summary>
  /// A dragged stack decides the direction: player inventory onto this grid is a put, projection
  /// onto the player grid is a take, anything else cancels. Without a drag, Move sends the whole
  /// stack, Split opens the split dialog for stacks above one, and other clicks pick the stack up.
  /// </summary>
  private void Selected(InventoryGrid from, ItemDrop.ItemData item, Vector2i position, InventoryGrid.Modifier modifier) {
    if (!leased || pending != Guid.Empty) return;
    var gui=InventoryGui.instance;
    if (modifier == InventoryGrid.Modifier.Drop) { CancelDrag(); return; }
    if (gui.m_dragItem != null) {
      if (gui.m_dragInventory == Player.m_localPlayer.GetInventory() && from==grid) Transfer(true, gui.m_dragItem, gui.m_dragAmount);
      else if (gui.m_dragInventory == projection && from==gui.m_playerGrid) Transfer(false, gui.m_dragItem, gui.m_dragAmount);
      else CancelDrag();
      return;
    }
    if (item == null) return;
    if (modifier == InventoryGrid.Modifier.Move) Transfer(from==gui.m_playerGrid, item, item.m_stack);
    else if (modifier == InventoryGrid.Modifier.Split && item.m_stack > 1) gui.ShowSplitDialog(item, from.GetInventory());
    else gui.SetupDragItem(item, from.GetInventory(), item.m_stack);
  }

  private void Transfer(bool put, ItemDrop.ItemData item, int amount) {
    // Cargo slots are sent offset by five, because Prepare reads indices 0 to 4 as held items; the
    // third cargo stack (index 2) is sent as 7. A put's item is not in the projection, so its
    // index is unused and Prepare finds the item by X, Y and signature.
    int index = projection.GetAllItems().IndexOf(item); if (!put && index < 0) { CancelDrag(); return; }
    Submit(put ? ForageNetwork.Action.Put : ForageNetwork.Action.Take, index + 5, amount, put ? item : null);
  }
  /// <summary>
  /// Takes the first held item; int.MaxValue is clamped to the stack size in Prepare.
  /// </summary>
  private void Recover() => Submit(ForageNetwork.Action.Take, 0, int.MaxValue, null);

  private void Submit(ForageNetwork.Action action, int index, int amount, ItemDrop.ItemData item) {
    if (!leased || pending != Guid.Empty || amount <= 0) return;
    var u = ForageRecord.For(worker); var s=ForageRecord.Read(u);
    // A changed revision means the shown index may point at a different stack, so the move is
    // refused.
    if (s == null || s.Revision != revision || s.Pending) { CancelDrag(); Say("Inventory changed. Select the stack again."); return; }
    var command = Command(action, s, u); command.Index = index; command.Amount = amount;
    if (item != null) { command.X=item.m_gridPos.x; command.Y=item.m_gridPos.y; command.Data=FarmWorkerInventory.Signature(item); }
    // Dry run against the real inventory, so a move with no room is never sent.
    if (ForageInventory.Prepare(s, Player.m_localPlayer.GetInventory(), command)==null) { Say("No room. Split the stack or free a slot."); return; }
    pending = command.Request; status.text = "Finishing a move...";
    // If the request cannot be sent, pending is cleared so the panel does not wait forever.
    if (!ForageNetwork.Instance || !ForageNetwork.Instance.Request(command)) { pending = Guid.Empty; Say("No connection. Nothing was moved."); }
  }

  private ForageNetwork.Command Command(ForageNetwork.Action action, ForageState s, ZDO record) => new() { Request=Guid.NewGuid(), Action=action, Subject=record.m_uid, WorkerToken=s.Worker, Session=session, Revision=s.Revision, Source=true };

  private void Update() {
    var player = Player.m_localPlayer; var gui = InventoryGui.instance;
    // Closes at 8 m, a little beyond the 6 m range Execute accepts.
    if (!worker || !ZNet.instance || !player || player.IsDead() || worker.GetComponent<Character>().IsDead() || !gui || !InventoryGui.IsVisible() || (player.transform.position-worker.transform.position).sqrMagnitude > 8*8) { Destroy(gameObject); return; }
    var record = ForageRecord.For(worker); var s=ForageRecord.Read(record); if (s==null) return;
    // Sending Open every 2 s keeps the 7 s lease written by Execute from running out.
    if (Time.unscaledTime >= nextLease) { nextLease=Time.unscaledTime+2; ForageNetwork.Instance?.Request(Command(ForageNetwork.Action.Open,s,record)); }
    if (Time.unscaledTime < next) return; next=Time.unscaledTime+.2f;
    var held=FarmWorkerInventory.ReadLease(record); leased=held!=null && held.Active(ForageNetwork.Now) && held.Matches(session,ZNet.GetUID(),player.GetPlayerID(),player.GetZDOID());
    if (pending != Guid.Empty) {
      // A move counts as done only when the player's transfer marker names this request, the
      // revision has advanced past the projection, and the record is no longer pending. Until then
      // the refresh below is skipped.
      if (player.m_customData.TryGetValue("fenvelor.worker.transfer." + s.Worker.ToString("N"), out string current) && current==pending.ToString("N") && s.Revision>revision && !s.Pending) { pending=Guid.Empty; CancelDrag(); }
      else { status.text="Finishing a move..."; return; }
    }
    if (s.Revision != revision) {
      // Max(10, count) is always above five, so a rebuilt projection is five wide and two rows
      // high.
      var items = FarmCargo.Unpack(s.Cargo); CancelDrag(); projection = new Inventory("Forage cargo", null, 5, Math.Max(10, items.Count) > 5 ? 2 : 1);
      // Stacks are laid out row by row; the eighth item (i = 7) goes to (2, 1).
      for (int i=0;i<items.Count;i++) { items[i].m_gridPos=new Vector2i(i%5,i/5); projection.GetAllItems().Add(items[i]); }
      revision=s.Revision;
    }
    FarmInventoryPanel.RefreshGrid(grid, projection, gui.m_dragItem);
    recover.gameObject.SetActive(!FarmCargo.Empty(s.Held)); recover.interactable=leased && !s.Pending;
    CargoWindow.Fit(transform,title,grid,recover,status,projection.GetHeight(),Top);
    status.text=!leased?"Waiting for access. Stay close.":s.Pending?"Finishing a move...":"";
  }
  /// <summary>
  /// Only a non-empty reason for this panel's own pending request counts as a failure; it ends the
  /// wait and shows the reason.
  /// </summary>
  private void Completed(Guid request, string reason){ if(pending!=request || string.IsNullOrEmpty(reason)) return; pending=Guid.Empty; CancelDrag(); Say(reason); }
  /// <summary>
  /// Pushing next back keeps the message on screen for 2 s before Update overwrites it.
  /// </summary>
  private void Say(string text) { status.text=text; next=Time.unscaledTime+2; }
  private void CancelDrag() { var gui=InventoryGui.instance; if(gui) { gui.SetupDragItem(null,null,0); gui.HideSplitDialog(); } }
  /// <summary>
  /// Sends Close so the lease is released, then restores the crafting and info panels hidden by
  /// Open.
  /// </summary>
  private void OnDestroy() {
    if (ForageNetwork.Instance) ForageNetwork.Instance.Completed -= Completed;
    var u=worker ? ForageRecord.For(worker) : null; var s=ForageRecord.Read(u);
    if (s != null) ForageNetwork.Instance?.Request(Command(ForageNetwork.Action.Close,s,u));
    CancelDrag(); var gui=InventoryGui.instance;
    if (gui) { gui.m_crafting.gameObject.SetActive(craftingVisible); gui.m_info.gameObject.SetActive(infoVisible); }
    if (active==this) active=null;
  }
  /// <summary>
  /// Starts at -1 so the first readable record always triggers a rebuild.
  /// </summary>
  private long revision=-1;
}
