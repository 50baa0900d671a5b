/*
 * Runs a serpent's freight cycle between the two depots of its route. Start picks the nearer
 * depot. Execute, run only by the record's owner, moves the serpent from Waiting to Loading,
 * Unloading or Sailing, and walks the depot's chest list using Cursor. Each chest move is planned
 * with Plan and staged on the state as Before/After bytes under an Operation id in the Transfer
 * phase. Settle then commits the staged move and re-runs Plan to confirm the chest has not
 * changed. Manual lets a player use the hold under a lease on the record, staging an Exchange
 * phase that SettleManual applies before restoring ResumePhase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Vault;
using UnityEngine;

namespace Fenvelor.Serpents {
  internal static class SerpentFreight {
    /// <summary>
    /// Slots equals Width times Height (10 × 5 = 50), so Bag's row-major positions i % Width, i /
    /// Width always fit the grid; for example, item 23 lands at (3, 2).
    /// </summary>
    internal const int Slots = 50, Width = 10, Height = 5;
    /// <summary>
    /// Settle appends the serpent identity in "N" format, giving one receipt key per serpent.
    /// </summary>
    const string ReceiptKey = "fenvelor.serpent.freight.receipt.";

    /// <summary>
    /// Depot 0 is route end A and depot 1 is end B; both helpers return null when no route is
    /// recorded.
    /// </summary>
    internal static SerpentRoute.Depot Current(SerpentState s) => s.Route == null ? null : s.Depot == 0 ? s.Route.A : s.Route.B;
    internal static SerpentRoute.Depot Opposite(SerpentState s) => s.Route == null ? null : s.Depot == 0 ? s.Route.B : s.Route.A;

    /// <summary>
    /// Checks run in order and the first failure sets reason and returns false; the reason produced
    /// by Complete is replaced by the fixed route message.
    /// </summary>
    internal static bool Start(SerpentState s, Vector3 position, long now, out string reason) {
      reason = "";
      if (s.Pending || s.Dead) { reason = "Finish the current transfer first."; return false; }
      if (s.Route == null || !s.Route.Complete(out reason)) { reason = "Record a route first."; return false; }
      if (s.Draft != null) { reason = "Finish or cancel the route you're recording first."; return false; }
      if (s.Route.A.Sources.Count + s.Route.B.Sources.Count == 0) { reason = "Add a pick-up chest at either depot first."; return false; }
      if (s.Route.Length > 3000d) { reason = $"Record a route of at most {SerpentRoute.Limit}."; return false; }
      if (SerpentDepot.Resolve(s.Route.A.Structure) == null || SerpentDepot.Resolve(s.Route.B.Structure) == null) {
        reason = "Both assigned water depots must exist before freight starts."; return false;
      }
      var a = SerpentRoute.Distance(position, s.Route.A.Anchor);
      var b = SerpentRoute.Distance(position, s.Route.B.Anchor);
      if (Math.Min(a, b) > 45d) { reason = "Leave the serpent within 30 m of either depot, then select Cargo."; return false; }
      // Ties go to depot A because of a <= b; for example, a = 20 and b = 20 gives depot 0.
      s.Depot = a <= b ? 0 : 1;
      s.RouteProgress = s.Route.Berth(s.Depot);
      // Reverse is true at B, so Depart later reports sailing to A.
      s.Reverse = s.Depot == 1;
      s.Phase = SerpentState.FreightStep.Waiting; s.Cursor = 0; s.CollectionLatched = s.Delivered = false; s.RetryAt = 0; s.LastTravelAt = now;
      s.Position = position;
      s.TravelMode = SerpentState.Mode.Cargo;
      s.Status = "Waiting for freight at depot " + (s.Depot == 0 ? "A" : "B");
      return true;
    }

    /// <summary>
    /// Throws while a transfer is pending or when depot is outside 0..1; with cargo on board the
    /// serpent starts Unloading, otherwise Waiting.
    /// </summary>
    internal static void Arrive(SerpentState s, int depot) {
      if (s.Pending || depot < 0 || depot > 1) throw new InvalidOperationException("Cannot arrive during an unresolved transfer");
      s.Depot = depot; s.Reverse = depot == 1; s.RouteProgress = s.Route.Berth(depot); s.Cursor = 0; s.CollectionLatched = false; s.RetryAt = 0;
      s.Phase = s.HasCargo ? SerpentState.FreightStep.Unloading : SerpentState.FreightStep.Waiting;
      s.Status = s.HasCargo ? "Unloading at depot " + (depot == 0 ? "A" : "B") : "Waiting for freight";
    }
    /// <summary>
    /// A pending transfer or exchange keeps its phase so Settle or SettleManual can still resolve
    /// it; otherwise the phase becomes Recovering unless it is already Dead.
    /// </summary>
    internal static void MarkDead(SerpentState s) {
      s.Dead = true;
      if (!s.Pending && s.Phase != SerpentState.FreightStep.Dead) { s.Phase = SerpentState.FreightStep.Recovering; s.Status = "Recovering serpent cargo"; }
    }
    internal static Inventory Bag(byte[] bytes) => Bag(FarmCargo.Unpack(bytes));
    /// <summary>
    /// Clones each item into a fresh 10×5 hold in list order; more than 50 entries throws instead
    /// of truncating, and an empty list gives an empty hold.
    /// </summary>
    internal static Inventory Bag(IList<ItemDrop.ItemData> cargo) {
      if (cargo.Count > Slots) throw new InvalidDataException("Serpent cargo exceeds capacity; original retained");
      var inventory = new Inventory("Serpent hold", null, Width, Height);
      for (var i = 0; i < cargo.Count; i++) { var item = cargo[i].Clone(); item.m_gridPos = new Vector2i(i % Width, i / Width); inventory.GetAllItems().Add(item); }
      return inventory;
    }

    /// <summary>
    /// In Exchange the target is the exchanging player's character, checked on the local player
    /// first and then through the peer list, or null if that player is not connected; otherwise it
    /// is the chest ZDO found within 2 units of the link's position.
    /// </summary>
    internal static ZDO Target(SerpentState s) {
      if (s.Phase == SerpentState.FreightStep.Exchange) {
        var player = Player.m_localPlayer;
        if (player && player.GetPlayerID() == s.ExchangePlayer) return player.m_nview.GetZDO();
        var peer = PeerIdentity.Find(ZNet.instance?.GetPeers(), s.ExchangePlayer);
        return peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
      }
      var link = Link(s);
      return link == null ? null : FarmStorage.Find(link.Position, 2f, "fenvelor.storage.identity.v1", link.Chest, link.Prefab);
    }
    /// <summary>
    /// Transfer returns the stored PendingChest, so the target stays fixed while committing;
    /// Loading and Unloading index Sources or Destinations by Cursor; any other phase, or a cursor
    /// out of range, gives null, which Execute treats as the end of the list.
    /// </summary>
    static FarmStorageState.Link Link(SerpentState s) {
      if (s.Phase == SerpentState.FreightStep.Transfer) return s.PendingChest;
      var depot = Current(s);
      if (depot == null) return null;
      var list = s.Phase == SerpentState.FreightStep.Loading ? depot.Sources : s.Phase == SerpentState.FreightStep.Unloading ? depot.Destinations : null;
      return list == null || s.Cursor < 0 || s.Cursor >= list.Count ? null : list[s.Cursor];
    }
    /// <summary>
    /// Reads a chest's items from its ZDO bytes, so the chest need not be loaded; the grid size
    /// comes from the live container when present and from the prefab's Container otherwise.
    /// Returns null when the chest is not found, there is no scene, or the container is not
    /// eligible; missing or empty bytes give an empty inventory of that size.
    /// </summary>
    static Inventory Snapshot(FarmStorageState.Link link, out ZDO z) {
      z = link == null ? null : FarmStorage.Find(link.Position, 2f, "fenvelor.storage.identity.v1", link.Chest, link.Prefab);
      ZNetScene scene = ZNetScene.instance;
      if (z == null || !scene) return null;
      var prefab = scene.GetPrefab(z.GetPrefab());
      var component = prefab ? prefab.GetComponent<Container>() : null;
      if (!FarmStorage.Eligible(component)) return null;
      var container = FarmStorage.Resolve(link);
      var inventory = container ? container.GetInventory() : null;
      var width = inventory?.GetWidth() ?? component.m_width;
      var height = inventory?.GetHeight() ?? component.m_height;
      var bytes = z.GetByteArray(ZDOVars.s_items, null);
      return bytes == null || bytes.Length == 0 ? new Inventory("Freight snapshot", null, width, height) : FarmCargo.RestoreInventory(bytes, width, height);
    }
    /// <summary>
    /// Gathers the opposite depot's destination chests with their hauler filters, so loading only
    /// counts items that have somewhere to go at the far end.
    /// </summary>
    static DropOffRoom Room(SerpentState s, int sourceDepot) {
      var room = new DropOffRoom();
      foreach (var link in (sourceDepot == 0 ? s.Route.B : s.Route.A).Destinations) {
        var inventory = Snapshot(link, out var z);
        if (inventory != null && z != null) room.AddChest(HaulerFilter.Read(z.GetByteArray("fenvelor.chest.hauler.filter.v1", null)), inventory);
      }
      return room;
    }
    /// <summary>
    /// The same room object is shared across all sources, so reservations add up; qualifying turns
    /// true once any item in any source gets room reserved, and full counts the sources
    /// HaulerStart.Full reports.
    /// </summary>
    internal static bool Ready(SerpentState s, int depot) {
      if (s.Route == null) return false;
      var stop = depot == 0 ? s.Route.A : s.Route.B;
      if (stop.Sources.Count == 0 || stop.Hold) return false;
      var full = 0;
      var qualifying = false;
      var room = Room(s, depot);
      foreach (var link in stop.Sources) {
        var inventory = Snapshot(link, out _);
        if (inventory == null) continue;
        if (HaulerStart.Full(inventory)) full++;
        qualifying = qualifying || inventory.GetAllItems().Any(item => room.Reserve(item, item.m_stack) > 0);
      }
      return Collects(qualifying, full, stop.FullThreshold, stop.Wait);
    }
    /// <summary>
    /// For example, with wait on, threshold 2 and one full chest the result is false even with
    /// qualifying items; with wait off, qualifying alone decides.
    /// </summary>
    internal static bool Collects(bool qualifying, int full, int threshold, bool wait) => qualifying && (!wait || full >= threshold);
    /// <summary>
    /// Neither end may be held; the serpent then leaves empty when the far end is ready, or when
    /// this end has no sources but the far end does (for example, 0 here and 2 there, even if the
    /// far end is not ready yet).
    /// </summary>
    internal static bool DepartsEmpty(SerpentRoute.Depot here, SerpentRoute.Depot there, bool thereReady) =>
      !here.Hold && !there.Hold && (thereReady || here.Sources.Count == 0 && there.Sources.Count > 0);
    static bool DepartsEmpty(SerpentState s) => DepartsEmpty(Current(s), Opposite(s), Ready(s, s.Depot == 0 ? 1 : 0));
    internal static string Held(SerpentState s) => "Work paused at depot " + (s.Depot == 0 ? "A" : "B") + ". Turn Work on in the serpent's window to resume.";
    /// <summary>
    /// Execute returns early while Sailing, so leaving that phase depends on Arrive.
    /// </summary>
    static void Depart(SerpentState s, long now) {
      s.Reverse = s.Depot == 1; s.RouteProgress = s.Route.Berth(s.Depot); s.Phase = SerpentState.FreightStep.Sailing; s.Cursor = 0; s.CollectionLatched = s.Delivered = false; s.RetryAt = 0; s.LastTravelAt = now;
      s.Status = "Sailing to depot " + (s.Reverse ? "A" : "B");
    }
    /// <summary>
    /// Works only on copies, so the chest passed in is never changed. Loading unpacks the carried
    /// cargo into a hold, reserves room for what is already aboard, then lets DropOffRoom.Load move
    /// chest items in. Unloading deposits cargo through the chest's filter and returns true when
    /// anything moved.
    /// </summary>
    internal static bool Plan(byte[] carried, Inventory chest, bool loading, HaulerFilter filter, DropOffRoom room, out Inventory afterChest, out byte[] afterCargo) {
      afterChest = FarmCargo.CopyInventory(chest);
      var cargo = FarmCargo.Unpack(carried); List<ItemDrop.ItemData> _;
      if (loading) {
        var hold = Bag(cargo);
        room?.ReserveAll(cargo);
        var changed = DropOffRoom.Load(afterChest, hold, room);
        afterCargo = FarmCargo.Pack(hold.GetAllItems());
        return changed;
      }
      // A destination chest with no filter receives nothing, and the cargo bytes are returned
      // unchanged.
      if (filter == null) { afterCargo = carried; return false; }
      afterCargo = FarmCargo.Pack(WorkerChestFilter.Deposit(filter, afterChest, cargo, out _));
      return _.Count > 0;
    }

    /// <summary>
    /// Does one step and returns. Only the record's owner acts, and only while until is still in
    /// the future. A pending Transfer or Exchange is resolved before anything else, even for a dead
    /// serpent, so a half-done chest or inventory move is settled first.
    /// </summary>
    internal static void Execute(ZDO record, SerpentState s, long until, bool dead = false) {
      if (!ZNet.instance || record == null || s == null || record.GetOwner() != ZNet.GetUID() || until <= SerpentNetwork.Now) return;
      if (dead) MarkDead(s);
      if (s.Phase == SerpentState.FreightStep.Transfer) { Settle(record, s, until); return; }
      if (s.Phase == SerpentState.FreightStep.Exchange) { SettleManual(record, s, false); return; }
      if (s.Dead) { Save(record, s); return; }
      if (s.TravelMode != SerpentState.Mode.Cargo || s.Route == null || s.Draft != null || s.Phase == SerpentState.FreightStep.Sailing) return;
      // Freight waits while a player has the hold open or riders are aboard.
      if (FarmWorkerInventory.IsOpen(record, SerpentNetwork.Now)) return;
      var body = FarmRecoveryRecord.Instance<SerpentBody>(record); if (body && body.HasRiders) return;
      // The default phase means freight never started, so Start runs from the record's current
      // position.
      if (s.Phase == default(SerpentState.FreightStep)) {
        if (!Start(s, record.GetPosition(), SerpentNetwork.Now, out var reason)) { Pause(record, s, reason); return; }
        Save(record, s); return;
      }
      var depot = Current(s);
      if (SerpentDepot.Resolve(depot.Structure) == null) { Pause(record, s, "Assigned depot is missing; cargo retained"); return; }
      if (SerpentRoute.Distance(record.GetPosition(), depot.Anchor) > 45d) { Pause(record, s, "Return to the assigned depot to resume freight"); return; }
      // RetryAt, set by Pause and by an empty pass, limits how often this depot work is retried.
      if (s.RetryAt > SerpentNetwork.Now) return;
      // Waiting checks in priority order: held depot pauses, carried cargo departs, latched or
      // ready depots load, no sources anywhere pauses, an empty departure sails, and otherwise the
      // serpent waits with a status.
      if (s.Phase == SerpentState.FreightStep.Waiting) {
        if (Current(s).Hold) { Pause(record, s, Held(s)); return; }
        if (s.HasCargo) { Depart(s, SerpentNetwork.Now); Save(record, s); return; }
        // CollectionLatched keeps the serpent committed to loading across retries even if Ready
        // later turns false; FinishList clears it.
        if (s.CollectionLatched || Ready(s, s.Depot)) { s.CollectionLatched = true; s.Cursor = 0; s.Phase = SerpentState.FreightStep.Loading; s.Status = "Collecting freight"; Save(record, s); return; }
        if (s.Route.A.Sources.Count + s.Route.B.Sources.Count == 0) { Pause(record, s, "Waiting for a pick-up chest at either depot"); return; }
        if (DepartsEmpty(s)) { Depart(s, SerpentNetwork.Now); Save(record, s); return; }
        var current = Current(s);
        Pause(record,
          s,
          !current.Wait || current.Sources.Count == 0 ? "Waiting for freight at depot " + (s.Depot == 0 ? "A" : "B") :
          current.FullThreshold == 1 ? "Waiting for a pick-up chest to fill up" : $"Waiting for {current.FullThreshold} pick-up chests to fill up");
        return;
      }
      var link = Link(s);
      if (link == null) { FinishList(record, s); return; }
      var error = Validate(s, link, out var chest);
      // Only the chest's owner may change it; anyone else pauses and retries later.
      if (error != null || !chest || !chest.IsOwner()) { Pause(record, s, error ?? "Waiting for chest owner"); return; }
      chest.Load();
      var loading = s.Phase == SerpentState.FreightStep.Loading;
      var filter = loading ? null : HaulerFilter.Read(chest.m_nview.GetZDO().GetByteArray("fenvelor.chest.hauler.filter.v1", null));
      // When the chest yields no change, the cursor moves on, and the list finishes once no link
      // remains.
      if (!Plan(s.Cargo, chest.GetInventory(), loading, filter, loading ? Room(s, s.Depot) : null, out var after, out var afterCargo)) {
        s.Cursor++; if (Link(s) == null) FinishList(record, s); else Save(record, s); return;
      }
      var before = FarmCargo.InventoryBytes(chest.GetInventory()); var bytes = FarmCargo.InventoryBytes(after);
      s.Operation = Guid.NewGuid(); s.PendingChest = link;
      // The whole plan is stored and serialized before the chest is acquired, so a retry can
      // settle it from the saved state.
      s.Before = before; s.After = bytes; s.CargoAfter = afterCargo; s.TransferLoading = loading; s.FilterRevision = filter?.Revision ?? 0L; s.Phase = SerpentState.FreightStep.Transfer; s.Status = "Finishing chest transfer"; s.Serialize();
      // If the chest resource cannot be acquired, the staged fields are cleared and the phase
      // restored, so the same chest is tried again after the pause.
      if (!WorkerResources.TryAcquire(chest.m_nview.GetZDO(), s.Identity, s.Operation, until, true)) {
        s.ClearTransfer(); s.Phase = loading ? SerpentState.FreightStep.Loading : SerpentState.FreightStep.Unloading; Pause(record, s, "Chest busy"); return;
      }
      Save(record, s);
      Settle(record, s, until);
    }
    /// <summary>
    /// Returns the first failing check's message, or null when the chest resolves, lies within 30
    /// units of the anchor (squared distance 900), grants access to the link's player at both chest
    /// and anchor, is not in use, and is not prepared by another worker.
    /// </summary>
    static string Validate(SerpentState s, FarmStorageState.Link link, out Container chest) {
      chest = FarmStorage.Resolve(link); if (!chest) return "Chest missing or not active; cargo retained";
      var depot = Current(s); if (depot == null || (chest.transform.position - depot.Anchor).sqrMagnitude > 900f) return "Chest is outside its depot area";
      if (!chest.CheckAccess(link.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player) || !FarmSettingsNetwork.HasAccess(depot.Anchor, link.Player)) return "Chest access denied; cargo retained";
      if (chest.IsInUse()) return "Chest in use; close it to resume"; if (WorkerResources.Prepared(chest.m_nview.GetZDO())) return "Another worker is finishing this chest";
      return null;
    }
    /// <summary>
    /// Adds the hint only when some destination at that end is a Deephold prefab whose chest is
    /// still unset; otherwise the status is returned unchanged.
    /// </summary>
    static string Deephold(SerpentRoute.Depot end, string status) =>
      end == null || !end.Destinations.Any(l => VaultHint.Deephold(l.Prefab) && VaultHint.Unset(FarmStorage.Find(l.Position, 2f, "fenvelor.storage.identity.v1", l.Chest, l.Prefab)))
        ? status : VaultHint.Join(status, "The Deephold has no item yet. Put one in to choose it.");
    /// <summary>
    /// After Loading, the serpent departs with cargo or when an empty departure is allowed;
    /// otherwise it returns to Waiting with a retry delay. After Unloading, an empty hold completes
    /// delivery, while leftover cargo stays in Unloading and restarts from the first destination
    /// after the delay.
    /// </summary>
    static void FinishList(ZDO record, SerpentState s) {
      if (s.Phase == SerpentState.FreightStep.Loading) {
        s.CollectionLatched = false;
        var current = Current(s);
        if (s.HasCargo || DepartsEmpty(s)) Depart(s, SerpentNetwork.Now);
        else {
          s.Phase = SerpentState.FreightStep.Waiting; s.Cursor = 0; s.RetryAt = SerpentNetwork.Now + 30000000L;
          s.Status = current.Hold ? Held(s) : Deephold(s.Depot == 0 ? s.Route.B : s.Route.A, "Waiting for qualifying freight");
        }
      } else if (s.Phase == SerpentState.FreightStep.Unloading) {
        s.Cursor = 0;
        if (!s.HasCargo) { s.Phase = SerpentState.FreightStep.Waiting; s.Status = "Delivery complete"; s.RetryAt = 0; }
        else { s.RetryAt = SerpentNetwork.Now + 30000000L; s.Status = Deephold(Current(s), "Depot " + (s.Depot == 0 ? "A" : "B") + " storage is full or filtered. Waiting here to unload the rest."); }
      }
      Save(record, s);
    }
    /// <summary>
    /// The commit callback rechecks everything that could have changed since staging: the serpent
    /// is alive and near its depot, the chest is in the depot area, access still holds, and the
    /// filter revision is unchanged. It then re-runs Plan from Before and requires the chest and
    /// cargo results to match After and CargoAfter exactly.
    /// </summary>
    static void Settle(ZDO record, SerpentState s, long until) {
      var chest = FarmStorage.Resolve(s.PendingChest);
      if (!chest || !chest.IsOwner()) { Pause(record, s, "Transfer pending; original chest unavailable"); return; }
      var payload = new ZPackage(); HaulerState.WriteGuid(payload, s.Identity); HaulerState.WriteGuid(payload, s.Operation);
      var committed = WorkerContainerTransaction.Commit(chest,
        s.Identity,
        s.Operation,
        until,
        s.Before,
        s.After,
        ReceiptKey + s.Identity.ToString("N"),
        payload.GetArray(),
        () => {
          if (s.Dead || !SerpentNetwork.Living(record) || Current(s) == null || SerpentRoute.Distance(record.GetPosition(), Current(s).Anchor) > 45d || (chest.transform.position - Current(s).Anchor).sqrMagnitude > 900f || !chest.CheckAccess(s.PendingChest.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, s.PendingChest.Player) || !FarmSettingsNetwork.HasAccess(Current(s).Anchor, s.PendingChest.Player)) return false;
          var filter = s.TransferLoading ? null : HaulerFilter.Read(chest.m_nview.GetZDO().GetByteArray("fenvelor.chest.hauler.filter.v1", null));
          if (!s.TransferLoading && (filter == null || filter.Revision != s.FilterRevision)) return false;
          var inventory = FarmCargo.RestoreInventory(s.Before, chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight());
          return Plan(s.Cargo, inventory, s.TransferLoading, filter, s.TransferLoading ? Room(s, s.Depot) : null, out var after, out var afterCargo)
            && FarmCargo.Equal(FarmCargo.InventoryBytes(after), s.After) && FarmCargo.Equal(afterCargo, s.CargoAfter);
        },
        out var fresh,
        out var reason);
      // With no commit and no fresh result, the staged transfer is kept and paused; a fresh result
      // without a commit drops the stage and retries the same chest, since the cursor does not
      // advance.
      if (!committed && !fresh) { Pause(record, s, reason); return; }
      var loading = s.TransferLoading;
      // Cargo is replaced only on commit; Delivered records that at least one unload went through.
      if (committed) { s.Cargo = s.CargoAfter; if (!loading) s.Delivered = true; }
      s.ClearTransfer();
      s.Phase = loading ? SerpentState.FreightStep.Loading : SerpentState.FreightStep.Unloading;
      if (s.Dead) { MarkDead(s); Save(record, s); return; }
      // The cursor advances only on commit; an unload that empties the hold, or reaching the end
      // of the list, goes to FinishList.
      if (committed) s.Cursor++; if ((!loading && !s.HasCargo) || Link(s) == null) { FinishList(record, s); return; }
      s.Status = fresh ? "Chest changed; retrying safely" : loading ? "Collecting freight" : "Unloading freight"; Save(record, s);
    }
    static void Save(ZDO record, SerpentState s) { s.Status = FarmHarvestState.BoundedReason(s.Status); SerpentRecord.Save(record, s); SerpentRecord.SetStatus(record, s.Status); }
    /// <summary>
    /// The phase is left as it is, so the same step resumes once RetryAt passes.
    /// </summary>
    static void Pause(ZDO record, SerpentState s, string reason) { s.Status = reason; s.RetryAt = SerpentNetwork.Now + 30000000L; Save(record, s); }

    /// <summary>
    /// Feedback is preset to the "cargo changed" message, so any early return after this point
    /// reports it. The player must be alive, owned by the calling peer, have a matching id and a
    /// non-empty session, be within 15 units (squared distance 225), and have access at the
    /// serpent.
    /// </summary>
    internal static void Manual(ZDO record, SerpentState s, SerpentNetwork.Command c) {
      var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
      var lease = FarmWorkerInventory.ReadLease(record);
      var mine = lease != null && lease.Matches(c.Session, c.Peer, c.Player, c.Character);
      // Close clears the lease only when it belongs to the caller, but it always clears the
      // feedback.
      if (c.Action == SerpentNetwork.Action.Close) { if (mine) record.Set("fenvelor.worker.inventory.lease.v1", Array.Empty<byte>()); c.Feedback = ""; return; }
      c.Feedback = "The cargo changed. Pick the stack again.";
      if (!player || player.IsDead() || player.GetOwner() != c.Peer || player.GetPlayerID() != c.Player || c.Session == Guid.Empty ||
          (player.transform.position - record.GetPosition()).sqrMagnitude > 225f || !FarmSettingsNetwork.HasAccess(record.GetPosition(), c.Player)) return;
      if (c.Action == SerpentNetwork.Action.Open) {
        // Opening is refused during a pending transfer, for a dead serpent, or while another
        // player's lease is active; the caller's own lease is renewed.
        if (s.Pending || s.Dead || (lease != null && lease.Active(SerpentNetwork.Now) && !mine)) return;
        var open = new FarmWorkerInventory.Lease { Session = c.Session, Peer = c.Peer, Player = c.Player, Character = c.Character, Until = SerpentNetwork.Now + 70000000L };
        record.Set("fenvelor.worker.inventory.lease.v1", open.Serialize()); c.Feedback = ""; return;
      }
      // Put and take run only on the local player's own client, with the caller's active lease and
      // the cargo revision the client saw, so stale clicks change nothing.
      if (s.Pending || s.Dead || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() || !mine || !lease.Active(SerpentNetwork.Now) || s.Revision != c.Revision) return;
      var r = PrepareManual(s, player.GetInventory(), c.Action == SerpentNetwork.Action.Put, c.Index, c.X, c.Y, c.Data, c.Amount, c.Player, c.Request);
      if (r == null) { c.Feedback = "Item changed or inventory has no room."; return; }
      var bytes = r.Serialize();
      // 16777216 bytes is 16 MiB; larger serialized exchanges are refused before any state
      // changes.
      if (bytes.Length > 16777216) { c.Feedback = "That item carries too much data to move. Nothing was moved."; return; }
      // ResumePhase lets SettleManual return to the step that the exchange interrupted.
      s.ResumePhase = s.Phase;
      s.Phase = SerpentState.FreightStep.Exchange;
      s.Exchange = bytes; s.ExchangePlayer = c.Player; s.Operation = c.Request; s.Status = "Finishing cargo access"; Save(record, s);
      SettleManual(record, s, true); c.Feedback = "";
    }
    /// <summary>
    /// Computes a single stack move on copies and records the player inventory before and after,
    /// the remaining hold, and the moved items. Quantity is capped at the stack size: a stack of 20
    /// with quantity 50 offers 20, and if Transfer places only 12, then 12 is subtracted. A put
    /// requires the slot's item to match the signature and not be equipped; a take indexes the
    /// cargo. Nothing moved returns null.
    /// </summary>
    internal static FarmHarvestState PrepareManual(SerpentState s, Inventory inventory, bool put, int index, int x, int y, byte[] signature, int quantity, long player, Guid request) {
      if (s.Pending || quantity < 1 || player == 0L || request == Guid.Empty) return null;
      var cargo = FarmCargo.Unpack(s.Cargo); var source = Bag(cargo); var player_inventory = FarmCargo.CopyInventory(inventory);
      List<ItemDrop.ItemData> moved;
      if (put) {
        var item = inventory.GetItemAt(x, y);
        if (item == null || item.m_equipped || !FarmCargo.Equal(FarmWorkerInventory.Signature(item), signature)) return null;
        var one = item.Clone(); one.m_stack = Math.Min(one.m_stack, quantity);
        FarmCargo.Transfer(source, new List<ItemDrop.ItemData> { one }, out moved);
        var applied = moved.Sum(i => i.m_stack); if (applied == 0) return null;
        var player_item = player_inventory.GetItemAt(x, y); player_item.m_stack -= applied; if (player_item.m_stack == 0) player_inventory.GetAllItems().Remove(player_item);
      } else {
        if (index < 0 || index >= cargo.Count) return null;
        var one = cargo[index].Clone(); one.m_stack = Math.Min(one.m_stack, quantity);
        FarmCargo.Transfer(player_inventory, new List<ItemDrop.ItemData> { one }, out moved);
        var applied = moved.Sum(i => i.m_stack); if (applied == 0) return null;
        source.GetAllItems()[index].m_stack -= applied; if (source.GetAllItems()[index].m_stack == 0) source.GetAllItems().RemoveAt(index);
      }
      return new FarmHarvestState {
        Phase = FarmHarvestState.Step.Exchanging, Farm = s.Identity, Worker = s.Identity, Anchor = s.TamedPosition, LastPosition = s.Position,
        Operation = request, InventoryPlayer = player, Cargo = s.Cargo, Before = FarmCargo.Pack(inventory.GetAllItems()), After = FarmCargo.Pack(player_inventory.GetAllItems()),
        Remaining = FarmCargo.Pack(source.GetAllItems()), Moved = FarmCargo.Pack(moved)
      };
    }
    internal static FarmHarvestState PrepareManual(SerpentState s, Inventory inventory, SerpentNetwork.Command c) {
      // When the command carries no player id, the local player's id is used; with neither
      // present, 0 makes PrepareManual return null.
      return PrepareManual(s, inventory, c.Action == SerpentNetwork.Action.Put, c.Index, c.X, c.Y, c.Data, c.Amount, c.Player != 0L ? c.Player : (bool)Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L, c.Request);
    }
    /// <summary>
    /// Runs only on the exchanging player's own client and only when the stored exchange parses and
    /// matches this serpent and operation; otherwise the Exchange phase stays for a later call.
    /// Manual calls it with apply true and Execute with apply false.
    /// </summary>
    internal static void SettleManual(ZDO record, SerpentState s, bool apply) {
      var player = Player.m_localPlayer;
      if (!player || player.GetOwner() != ZNet.GetUID() || player.GetPlayerID() != s.ExchangePlayer || !FarmHarvestState.TryRead(s.Exchange, out var r) || r.Worker != s.Identity || r.Operation != s.Operation) return;
      if (!FarmWorkerInventory.SettleExchange(r, player.GetInventory(), player.m_customData, apply)) { Pause(record, s, "Cargo access unresolved; inventory evidence retained"); return; }
      s.Cargo = r.Cargo; s.ClearTransfer(); s.Phase = s.ResumePhase;
      if (s.Dead) MarkDead(s);
      s.Status = s.Dead ? "Recovering serpent cargo" : "Cargo updated"; Save(record, s);
    }
  }
}
