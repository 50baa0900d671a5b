/*
 * Runs the serpent's cargo cycle between the two depots of a recorded route: it berths, loads from
 * the pick-up chests, sails, unloads into the drop-off chests, and lets a player move stacks by
 * hand. Execute is the periodic driver and acts only on the machine that owns the serpent record.
 * Each chest change is first planned on copies, then written to SerpentState as a pending
 * transfer, and only then committed through WorkerContainerTransaction. Settle re-plans at commit
 * time and applies the change only if the result still matches. Pause and Save persist state after
 * every step. A pause sets RetryAt so that the next Execute call waits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using Fenvelor.Vault;
using UnityEngine;

namespace Fenvelor.Serpents;

internal static class SerpentFreight
{
    /// <summary>
    /// Hold capacity: a 10 by 5 grid gives 50 slots, and Bag fills it row by row.
    /// </summary>
    internal const int Slots = 50, Width = 10, Height = 5;
    private const string ReceiptKey = "fenvelor.serpent.freight.receipt.";
    private const string StorageKey = "fenvelor.storage.identity.v1";
    private const string FilterKey = "fenvelor.chest.hauler.filter.v1";
    private const string LeaseKey = "fenvelor.worker.inventory.lease.v1";
    private const long RetryDelay = 30000000L;
    private const double BerthRange = 45d;
    /// <summary>
    /// Compared against squared distances, so a chest must lie within 30 units of its depot anchor
    /// (30 squared is 900).
    /// </summary>
    private const float ChestRangeSqr = 900f;
    /// <summary>
    /// Depot 0 maps to route end A and any other value maps to B; Opposite returns the other end,
    /// and both return null when no route is recorded.
    /// </summary>
    internal static SerpentRoute.Depot Current(SerpentState s) => s.Route == null ? null : s.Depot == 0 ? s.Route.A : s.Route.B;
    internal static SerpentRoute.Depot Opposite(SerpentState s) => s.Route == null ? null : s.Depot == 0 ? s.Route.B : s.Route.A;
    /// <summary>
    /// Checks run in a fixed order and the first failure sets reason and returns false without
    /// changing state. On success the serpent berths at the nearer depot; a tie goes to A because
    /// the comparison is a &lt;= b. The cycle then restarts in Waiting with the cursor, latch and
    /// retry cleared.
    /// </summary>
    internal static bool Start(SerpentState s, Vector3 position, long now, out string reason)
    {
        reason = "";
        if (s.Pending || s.Dead)
        {
            reason = "Finish the current transfer first.";
            return false;
        }
        if (s.Route == null || !s.Route.Complete(out reason))
        {
            reason = "Record a route first.";
            return false;
        }
        if (s.Draft != null)
        {
            reason = "Finish or cancel the route you're recording first.";
            return false;
        }
        if (s.Route.PickUpDepot.Sources.Count == 0)
        {
            reason = SerpentDepot.Say("Add a pick-up chest at depot " + s.Route.PickUpLetter + " first.", s.Route);
            return false;
        }
        if (s.Route.Length > 3000d)
        {
            reason = "Record a route of at most " + SerpentRoute.Limit + ".";
            return false;
        }
        if (SerpentDepot.Resolve(s.Route.A.Structure) == null || SerpentDepot.Resolve(s.Route.B.Structure) == null)
        {
            reason = "Both assigned water depots must exist before freight starts.";
            return false;
        }
        var a = SerpentRoute.Distance(position, s.Route.A.Anchor);
        var b = SerpentRoute.Distance(position, s.Route.B.Anchor);
        if (Math.Min(a, b) > BerthRange)
        {
            reason = "Leave the serpent within 30 m of either depot, then select Cargo.";
            return false;
        }

        // Reverse is tied to the starting depot so that a departure from B sails back toward A.
        s.Depot = a <= b ? 0 : 1;
        s.RouteProgress = s.Route.Berth(s.Depot);
        s.Reverse = s.Depot == 1;
        s.Phase = SerpentState.FreightStep.Waiting;
        s.Cursor = 0;
        s.CollectionLatched = s.Delivered = false;
        s.RetryAt = 0;
        s.LastTravelAt = now;
        s.Position = position;
        s.TravelMode = SerpentState.Mode.Cargo;
        s.Status = "Waiting for freight at depot " + (s.Depot == 0 ? "A" : "B");
        return true;
    }

    /// <summary>
    /// Berths the serpent at the depot it reached. It unloads first if it carries cargo; otherwise
    /// it waits. A pending transfer or a depot index outside 0..1 throws instead of overwriting
    /// state.
    /// </summary>
    internal static void Arrive(SerpentState s, int depot)
    {
        if (s.Pending || depot is < 0 or > 1) throw new InvalidOperationException("Cannot arrive during an unresolved transfer");
        s.Depot = depot;
        s.Reverse = depot == 1;
        s.RouteProgress = s.Route.Berth(depot);
        s.Cursor = 0;
        s.CollectionLatched = false;
        s.RetryAt = 0;
        s.Phase = s.HasCargo ? SerpentState.FreightStep.Unloading : SerpentState.FreightStep.Waiting;
        s.Status = s.HasCargo ? "Unloading at depot " + (depot == 0 ? "A" : "B") : "Waiting for freight";
    }

    /// <summary>
    /// Dead is always set. The phase switches to Recovering only when no transfer is pending, so an
    /// in-flight transfer can still be settled first.
    /// </summary>
    internal static void MarkDead(SerpentState s)
    {
        s.Dead = true;
        if (!s.Pending && s.Phase != SerpentState.FreightStep.Dead)
        {
            s.Phase = SerpentState.FreightStep.Recovering;
            s.Status = "Recovering serpent cargo";
        }
    }

    internal static Inventory Bag(byte[] bytes) => Bag(FarmCargo.Unpack(bytes));

    /// <summary>
    /// Rebuilds cargo as a 10 by 5 inventory of clones in list order, placing index i at column i %
    /// 10 and row i / 10. For example, index 13 lands at (3, 1). More than 50 entries throws, and
    /// the caller's stored bytes stay untouched.
    /// </summary>
    internal static Inventory Bag(IList<ItemDrop.ItemData> cargo)
    {
        if (cargo.Count > Slots) throw new System.IO.InvalidDataException("Serpent cargo exceeds capacity; original retained");
        var r = new Inventory("Serpent hold", null, Width, Height);
        for (var i = 0; i < cargo.Count; i++)
        {
            var item = cargo[i].Clone();
            item.m_gridPos = new Vector2i(i % Width, i / Width);
            r.GetAllItems().Add(item);
        }
        return r;
    }

    /// <summary>
    /// Returns the ZDO the current step works on. During a manual exchange this is the exchanging
    /// player's character, taken from the local player or found among peers. Otherwise it is the
    /// storage ZDO of the chest selected by Link, and it is null when neither can be found.
    /// </summary>
    internal static ZDO Target(SerpentState s)
    {
        if (s.Phase == SerpentState.FreightStep.Exchange)
        {
            var player = Player.m_localPlayer;
            return player && player.GetPlayerID() == s.ExchangePlayer ? player.m_nview.GetZDO() : PeerIdentity.Find(ZNet.instance?.GetPeers(), s.ExchangePlayer) is { } peer ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
        }
        var link = Link(s);
        return link != null ? FarmStorage.Find(link.Position, 2, StorageKey, link.Chest, link.Prefab) : null;
    }

    /// <summary>
    /// A pending transfer always points at its recorded chest. Otherwise Cursor indexes the current
    /// depot's sources while loading or its destinations while unloading. A null result means the
    /// list is exhausted or the phase walks no list.
    /// </summary>
    private static FarmStorageState.Link Link(SerpentState s)
    {
        if (s.Phase == SerpentState.FreightStep.Transfer) return s.PendingChest;
        var route = Current(s);
        if (route == null) return null;
        var list = s.Phase == SerpentState.FreightStep.Loading ? route.Sources : s.Phase == SerpentState.FreightStep.Unloading ? route.Destinations : null;
        return list != null && s.Cursor >= 0 && s.Cursor < list.Count ? list[s.Cursor] : null;
    }

    /// <summary>
    /// Reads a chest's contents from its stored item bytes rather than the live container, so
    /// chests that are not loaded can still be inspected. The grid size comes from the live
    /// inventory when one exists and from the prefab's Container otherwise. Missing or empty bytes
    /// give an empty inventory of that size.
    /// </summary>
    private static Inventory Snapshot(FarmStorageState.Link link, out ZDO z)
    {
        z = link == null ? null : FarmStorage.Find(link.Position, 2, StorageKey, link.Chest, link.Prefab);
        if (z == null || !ZNetScene.instance) return null;
        var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
        var container = prefab ? prefab.GetComponent<Container>() : null;
        if (!FarmStorage.Eligible(container)) return null;
        var live = FarmStorage.Resolve(link);
        var liveInventory = live ? live.GetInventory() : null;
        int w = liveInventory?.GetWidth() ?? container.m_width, h = liveInventory?.GetHeight() ?? container.m_height;
        var b = z.GetByteArray(ZDOVars.s_items, null);
        return b != null && b.Length > 0 ? FarmCargo.RestoreInventory(b, w, h) : new Inventory("Freight snapshot", null, w, h);
    }

    /// <summary>
    /// Collects free space across the drop-off chests at the depot opposite sourceDepot. Each chest
    /// is paired with the hauler filter stored on its ZDO, and chests that cannot be snapshotted
    /// are skipped.
    /// </summary>
    private static DropOffRoom Room(SerpentState s, int sourceDepot)
    {
        var destination = sourceDepot == 0 ? s.Route.B : s.Route.A;
        var room = new DropOffRoom();
        foreach (var link in destination.Destinations)
        {
            var inventory = Snapshot(link, out var target);
            if (inventory != null && target != null) room.AddChest(HaulerFilter.Read(target.GetByteArray(FilterKey, null)), inventory);
        }
        return room;
    }

    /// <summary>
    /// Decides whether a depot's pick-up chests justify a collection. The depot needs sources and
    /// must not be on hold. It counts the full sources, and it needs at least one item in any
    /// source that the far depot's drop-off room can take at least partly. Collects then makes the
    /// final call.
    /// </summary>
    internal static bool Ready(SerpentState s, int depot)
    {
        if (s.Route == null) return false;
        var route = depot == 0 ? s.Route.A : s.Route.B;
        if (route.Sources.Count == 0 || route.Hold) return false;
        var full = 0;
        var qualifies = false;
        var room = Room(s, depot);
        foreach (var link in route.Sources)
        {
            var inventory = Snapshot(link, out _);
            if (inventory == null) continue;
            if (HaulerStart.Full(inventory)) full++;
            // Once one qualifying item is found, later chests are only counted for fullness.
            if (!qualifies) qualifies = inventory.GetAllItems().Any(item => room.Reserve(item, item.m_stack) > 0);
        }
        return Collects(qualifies, full, route.FullThreshold, route.Wait);
    }

    /// <summary>
    /// Qualifying freight is required in every case. When wait is set, enough full chests are also
    /// required. For example, with threshold 2 and one full chest it returns false, while with wait
    /// off it returns true whatever the count.
    /// </summary>
    internal static bool Collects(bool qualifying, int full, int threshold, bool wait) => qualifying && (!wait || full >= threshold);

    /// <summary>
    /// The serpent may sail without cargo only when neither depot is on hold. It also needs either
    /// freight ready at the far end, or no sources here while the far end has some.
    /// </summary>
    internal static bool DepartsEmpty(SerpentRoute.Depot here, SerpentRoute.Depot there, bool thereReady) =>
        !here.Hold && !there.Hold && (thereReady || here.Sources.Count == 0 && there.Sources.Count > 0);

    private static bool DepartsEmpty(SerpentState s) => DepartsEmpty(Current(s), Opposite(s), Ready(s, s.Depot == 0 ? 1 : 0));
    internal static string Held(SerpentState s) => "Work paused at depot " + (s.Depot == 0 ? "A" : "B") + ". Turn Work on in the serpent's window to resume.";
    /// <summary>
    /// Leaves from the current depot toward the other one. The status names the destination:
    /// leaving B (Reverse) heads to A.
    /// </summary>
    private static void Depart(SerpentState s, long now)
    {
        s.Reverse = s.Depot == 1;
        s.RouteProgress = s.Route.Berth(s.Depot);
        s.Phase = SerpentState.FreightStep.Sailing;
        s.Cursor = 0;
        s.CollectionLatched = s.Delivered = false;
        s.RetryAt = 0;
        s.LastTravelAt = now;
        s.Status = "Sailing to depot " + (s.Reverse ? "A" : "B");
    }

    /// <summary>
    /// Works only on copies, so neither the chest nor carried is changed, and it returns whether
    /// anything would move. When loading, the cargo already aboard is reserved in the drop-off room
    /// first, so chest items only claim space left at the far depot. When unloading without a
    /// filter, nothing is deposited and the cargo bytes are returned as given.
    /// </summary>
    internal static bool Plan(byte[] carried, Inventory chest, bool loading, HaulerFilter filter, DropOffRoom room, out Inventory afterChest, out byte[] afterCargo)
    {
        afterChest = FarmCargo.CopyInventory(chest);
        var cargo = FarmCargo.Unpack(carried);
        if (loading)
        {
            var bag = Bag(cargo);
            room?.ReserveAll(cargo);
            var moved = DropOffRoom.Load(afterChest, bag, room);
            afterCargo = FarmCargo.Pack(bag.GetAllItems());
            return moved;
        }
        if (filter == null)
        {
            afterCargo = carried;
            return false;
        }
        afterCargo = FarmCargo.Pack(WorkerChestFilter.Deposit(filter, afterChest, cargo, out var accepted));
        return accepted.Count > 0;
    }

    /// <summary>
    /// Advances the freight state machine by at most one step per call. It acts only when this peer
    /// owns the record and until is still in the future. A pending transfer or manual exchange is
    /// always resolved before anything new starts. Sailing, recording a route, an open inventory
    /// window and riders all leave the state untouched.
    /// </summary>
    internal static void Execute(ZDO record, SerpentState s, long until, bool dead = false)
    {
        if (!ZNet.instance || record == null || s == null || record.GetOwner() != ZNet.GetUID() || until <= SerpentNetwork.Now) return;
        if (dead) MarkDead(s);
        if (s.Phase == SerpentState.FreightStep.Transfer) { Settle(record, s, until); return; }
        // Passing false resumes an exchange that was already prepared rather than applying a new
        // one.
        if (s.Phase == SerpentState.FreightStep.Exchange) { SettleManual(record, s, false); return; }
        if (s.Dead) { Save(record, s); return; }
        if (s.TravelMode != SerpentState.Mode.Cargo || s.Route == null || s.Draft != null || s.Phase == SerpentState.FreightStep.Sailing) return;
        if (FarmWorkerInventory.IsOpen(record, SerpentNetwork.Now))
            return;
        var body = FarmRecoveryRecord.Instance<SerpentBody>(record);
        if (body && body.HasRiders) return;

        if (s.Phase == SerpentState.FreightStep.Idle)
        {
            if (!Start(s, record.GetPosition(), SerpentNetwork.Now, out var reason)) { Pause(record, s, reason); return; }
            Save(record, s);
            return;
        }

        var depot = Current(s);
        if (SerpentDepot.Resolve(depot.Structure) == null) { Pause(record, s, "Assigned depot is missing; cargo retained"); return; }
        if (SerpentRoute.Distance(record.GetPosition(), depot.Anchor) > BerthRange) { Pause(record, s, "Return to the assigned depot to resume freight"); return; }
        // A pause pushes RetryAt forward, and nothing happens until that time passes.
        if (s.RetryAt > SerpentNetwork.Now) return;

        if (s.Phase == SerpentState.FreightStep.Waiting)
        {
            if (depot.Hold) { Pause(record, s, Held(s)); return; }
            // Cargo still aboard at the pick-up depot is carried away rather than unloaded back
            // into its source.
            if (s.HasCargo && s.Depot == s.Route.PickUp) { Depart(s, SerpentNetwork.Now); Save(record, s); return; }
            if (s.HasCargo)
            {
                s.Cursor = 0;
                s.Phase = SerpentState.FreightStep.Unloading;
                s.Status = "Unloading freight";
                Save(record, s);
                return;
            }
            // The latch keeps a started collection going on later calls even if Ready would now
            // say no.
            if (s.CollectionLatched || Ready(s, s.Depot))
            {
                s.CollectionLatched = true;
                s.Cursor = 0;
                s.Phase = SerpentState.FreightStep.Loading;
                s.Status = "Collecting freight";
                Save(record, s);
                return;
            }
            if (s.Route.PickUpDepot.Sources.Count == 0) { Pause(record, s, "Waiting for a pick-up chest at depot " + s.Route.PickUpLetter); return; }
            if (DepartsEmpty(s)) { Depart(s, SerpentNetwork.Now); Save(record, s); return; }
            Pause(record, s, Waiting(s.Route, s.Depot, Undeliverable(s)));
            return;
        }

        var link = Link(s);
        // An exhausted chest list ends this phase through FinishList.
        if (link == null) { FinishList(record, s); return; }
        var reasonText = Validate(s, link, out var chest);
        // The chest must be owned here, because only the owner can commit changes to its
        // inventory.
        if (reasonText != null || !chest || !chest.IsOwner()) { Pause(record, s, reasonText ?? "Waiting for chest owner"); return; }
        chest.Load();
        var loading = s.Phase == SerpentState.FreightStep.Loading;
        var filter = loading ? null : HaulerFilter.Read(chest.m_nview.GetZDO().GetByteArray(FilterKey, null));
        // When no stack can move for this chest, the cursor advances to the next one, and the list
        // finishes once none remain.
        if (!Plan(s.Cargo, chest.GetInventory(), loading, filter, loading ? Room(s, s.Depot) : null, out var afterChest, out var afterCargo))
        {
            s.Cursor++;
            if (Link(s) == null) FinishList(record, s); else Save(record, s);
            return;
        }

        var before = FarmCargo.InventoryBytes(chest.GetInventory()); var after = FarmCargo.InventoryBytes(afterChest);
        // The full before and after picture is stored in the state before the chest is locked.
        // This lets a later call finish or reject the transfer through Settle if this one is
        // interrupted.
        s.Operation = Guid.NewGuid(); s.PendingChest = link; s.Before = before; s.After = after; s.CargoAfter = afterCargo;
        s.TransferLoading = loading; s.FilterRevision = filter != null ? filter.Revision : 0;
        s.Phase = SerpentState.FreightStep.Transfer;
        s.Status = "Finishing chest transfer";
        s.Serialize();
        // If the chest lock fails, the pending record is dropped and the phase returns to loading
        // or unloading, so the same chest is retried after the delay.
        if (!WorkerResources.TryAcquire(chest.m_nview.GetZDO(), s.Identity, s.Operation, until, true))
        {
            s.ClearTransfer(); s.Phase = loading ? SerpentState.FreightStep.Loading : SerpentState.FreightStep.Unloading;
            Pause(record, s, "Chest busy");
            return;
        }
        Save(record, s);
        Settle(record, s, until);
    }

    /// <summary>
    /// Builds the idle status. A missing drop-off chest comes first, then a blocked drop-off, then
    /// the fill-up wait. For example, a threshold of 1 reads "a pick-up chest" and a threshold of 3
    /// reads "3 pick-up chests".
    /// </summary>
    internal static string Waiting(SerpentRoute route, int depot, bool undeliverable)
    {
        var pick = depot == 0 ? route.A : route.B;
        var end = route.DropOffDepot;
        if (end.Destinations.Count == 0) return "Add a drop-off chest at depot " + route.DropOffLetter;
        if (undeliverable) return Deephold(end, "Depot " + route.DropOffLetter + " storage is full or filtered. Waiting for room there.");
        return pick.Wait && pick.Sources.Count > 0
            ? "Waiting for " + (pick.FullThreshold == 1 ? "a pick-up chest" : pick.FullThreshold + " pick-up chests") + " to fill up"
            : "Waiting for freight at depot " + (depot == 0 ? "A" : "B");
    }

    /// <summary>
    /// Returns true only when the pick-up chests hold at least one item and none of them fits
    /// anywhere at the drop-off depot. Empty or unreadable sources give false.
    /// </summary>
    private static bool Undeliverable(SerpentState s)
    {
        var room = Room(s, s.Route.PickUp);
        var any = false;
        foreach (var link in s.Route.PickUpDepot.Sources)
        {
            var inventory = Snapshot(link, out _);
            if (inventory == null) continue;
            foreach (var item in inventory.GetAllItems())
            {
                any = true;
                if (room.Reserve(item, item.m_stack) > 0) return false;
            }
        }
        return any;
    }

    /// <summary>
    /// Returns the first reason the chest cannot be used, or null when it can. The checks are, in
    /// order: the chest resolves, it lies within range of the current depot, the link's player has
    /// access to the chest and both locations, the chest is not open, and no other worker has it
    /// prepared.
    /// </summary>
    private static string Validate(SerpentState s, FarmStorageState.Link link, out Container chest)
    {
        chest = FarmStorage.Resolve(link);
        if (!chest) return "Chest missing or not active; cargo retained";
        var depot = Current(s);
        if (depot == null || (chest.transform.position - depot.Anchor).sqrMagnitude > ChestRangeSqr) return "Chest is outside its depot area";
        if (!chest.CheckAccess(link.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player) || !FarmSettingsNetwork.HasAccess(depot.Anchor, link.Player)) return "Chest access denied; cargo retained";
        if (chest.IsInUse()) return "Chest in use; close it to resume";
        return WorkerResources.Prepared(chest.m_nview.GetZDO()) ? "Another worker is finishing this chest" : null;
    }

    /// <summary>
    /// Adds a hint to the status when any drop-off chest is a Deephold whose vault has not been set
    /// yet; otherwise the status passes through unchanged.
    /// </summary>
    private static string Deephold(SerpentRoute.Depot end, string status) =>
        end == null || !end.Destinations.Any(l => VaultHint.Deephold(l.Prefab) && VaultHint.Unset(FarmStorage.Find(l.Position, 2, StorageKey, l.Chest, l.Prefab)))
            ? status
            : VaultHint.Join(status, "The Deephold has no item yet. Put one in to choose it.");

    /// <summary>
    /// Ends a loading or unloading pass and always saves the state.
    /// </summary>
    private static void FinishList(ZDO record, SerpentState s)
    {
        if (s.Phase == SerpentState.FreightStep.Loading)
        {
            s.CollectionLatched = false;
            var depot = Current(s);
            // After loading, the serpent leaves with what it picked up, or empty if the
            // empty-departure rule allows. Otherwise it waits for qualifying freight with a retry
            // delay.
            if (s.HasCargo || DepartsEmpty(s))
            {
                Depart(s, SerpentNetwork.Now);
            }
            else
            {
                s.Phase = SerpentState.FreightStep.Waiting;
                s.Cursor = 0;
                s.RetryAt = SerpentNetwork.Now + RetryDelay;
                s.Status = depot.Hold ? Held(s) : Deephold(s.Depot == 0 ? s.Route.B : s.Route.A, "Waiting for qualifying freight");
            }
        }
        else if (s.Phase == SerpentState.FreightStep.Unloading)
        {
            s.Cursor = 0;
            // After unloading, an empty hold returns to Waiting. Leftover cargo at the pick-up
            // depot sails off, and leftover cargo elsewhere waits here with a retry delay.
            if (!s.HasCargo)
            {
                s.Phase = SerpentState.FreightStep.Waiting;
                s.Status = "Delivery complete";
                s.RetryAt = 0;
            }
            else if (s.Depot == s.Route.PickUp)
            {
                Depart(s, SerpentNetwork.Now);
            }
            else if (Current(s).Destinations.Count == 0)
            {
                s.RetryAt = SerpentNetwork.Now + RetryDelay;
                s.Status = "Waiting for a drop-off chest at depot " + (s.Depot == 0 ? "A" : "B");
            }
            else
            {
                s.RetryAt = SerpentNetwork.Now + RetryDelay;
                s.Status = Deephold(Current(s), "Depot " + (s.Depot == 0 ? "A" : "B") + " storage is full or filtered. Waiting here to unload the rest.");
            }
        }
        Save(record, s);
    }

    /// <summary>
    /// Commits the pending chest change. The receipt key is tied to the serpent's identity, and the
    /// payload carries the identity and operation ids.
    /// </summary>
    private static void Settle(ZDO record, SerpentState s, long until)
    {
        var chest = FarmStorage.Resolve(s.PendingChest);
        if (!chest || !chest.IsOwner()) { Pause(record, s, "Transfer pending; original chest unavailable"); return; }
        var package = new ZPackage(); HaulerState.WriteGuid(package, s.Identity); HaulerState.WriteGuid(package, s.Operation);
        var committed = WorkerContainerTransaction.Commit(chest, s.Identity, s.Operation, until, s.Before, s.After, ReceiptKey + s.Identity.ToString("N"), package.GetArray(), () =>
        {
            // The callback approves the commit only if conditions still hold at commit time: the
            // serpent is alive and berthed, the chest is within depot range, and the link's player
            // still has access.
            if (s.Dead || !SerpentNetwork.Living(record) || Current(s) == null ||
                SerpentRoute.Distance(record.GetPosition(), Current(s).Anchor) > BerthRange ||
                (chest.transform.position - Current(s).Anchor).sqrMagnitude > ChestRangeSqr ||
                !chest.CheckAccess(s.PendingChest.Player) || !FarmSettingsNetwork.HasAccess(chest.transform.position, s.PendingChest.Player) || !FarmSettingsNetwork.HasAccess(Current(s).Anchor, s.PendingChest.Player)) return false;
            var filter = s.TransferLoading ? null : HaulerFilter.Read(chest.m_nview.GetZDO().GetByteArray(FilterKey, null));
            // If the drop-off filter was edited since planning, its revision differs and the
            // unload is refused.
            if (!s.TransferLoading && (filter == null || filter.Revision != s.FilterRevision)) return false;
            var live = FarmCargo.RestoreInventory(s.Before, chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight());
            // Re-plans from the recorded Before contents and approves only when both the chest
            // result and the cargo result match the stored plan byte for byte.
            return Plan(s.Cargo, live, s.TransferLoading, filter, s.TransferLoading ? Room(s, s.Depot) : null, out var moved, out var cargo) && FarmCargo.Equal(FarmCargo.InventoryBytes(moved), s.After) && FarmCargo.Equal(cargo, s.CargoAfter);
        }, out var applied, out var blocked);
        // When neither flag is set, the transfer stays pending and the blocked reason becomes the
        // status.
        if (!committed && !applied) { Pause(record, s, blocked); return; }
        var wasLoading = s.TransferLoading;
        if (committed) { s.Cargo = s.CargoAfter; if (!wasLoading) s.Delivered = true; }
        s.ClearTransfer(); s.Phase = wasLoading ? SerpentState.FreightStep.Loading : SerpentState.FreightStep.Unloading;
        if (s.Dead) { MarkDead(s); Save(record, s); return; }
        // The cursor advances only on a commit, so a change that was not committed retries the
        // same chest.
        if (committed) s.Cursor++;
        // An unload that emptied the hold, or an exhausted chest list, ends the pass; otherwise
        // the next chest is tried on a later call.
        if (!wasLoading && !s.HasCargo || Link(s) == null) FinishList(record, s);
        else { s.Status = applied ? "Chest changed; retrying safely" : wasLoading ? "Collecting freight" : "Unloading freight"; Save(record, s); }
    }

    private static void Save(ZDO record, SerpentState s)
    {
        // The status is bounded before it is written to both the serpent record and its separate
        // status field.
        s.Status = FarmHarvestState.BoundedReason(s.Status);
        SerpentRecord.Save(record, s); SerpentRecord.SetStatus(record, s.Status);
    }
    private static void Pause(ZDO record, SerpentState s, string reason) { s.Status = reason; s.RetryAt = SerpentNetwork.Now + RetryDelay; Save(record, s); }
    /// <summary>
    /// Handles a player's manual cargo commands. Open and Close manage an inventory lease stored on
    /// the record. Other commands move one stack between the player and the hold, but only from the
    /// player's own client, with a lease held by that session, and at the cargo revision the player
    /// last saw.
    /// </summary>
    internal static void Manual(ZDO record, SerpentState s, SerpentNetwork.Command c)
    {
        var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
        var lease = FarmWorkerInventory.ReadLease(record);
        var owned = lease != null && lease.Matches(c.Session, c.Peer, c.Player, c.Character);
        if (c.Action == SerpentNetwork.Action.Close)
        {
            // Only the lease holder can release it; for anyone else, Close just clears the
            // feedback.
            if (owned) record.Set(LeaseKey, Array.Empty<byte>());
            c.Feedback = "";
            return;
        }
        // This default feedback remains for every rejected command below that does not set its own
        // message.
        c.Feedback = "The cargo changed. Pick the stack again.";
        // The player's character must be alive, owned by the sending peer, carry the claimed
        // player id, have a session, stand within 15 units (225 is 15 squared) and have access at
        // the serpent's position.
        if (!player || player.IsDead() || player.GetOwner() != c.Peer || player.GetPlayerID() != c.Player || c.Session == Guid.Empty ||
            (player.transform.position - record.GetPosition()).sqrMagnitude > 225f ||
            !FarmSettingsNetwork.HasAccess(record.GetPosition(), c.Player))
            return;
        if (c.Action == SerpentNetwork.Action.Open)
        {
            // A new lease is refused while a transfer is pending, the serpent is dead, or another
            // session holds an active lease.
            if (s.Pending || s.Dead || (lease != null && lease.Active(SerpentNetwork.Now) && !owned)) return;
            record.Set(LeaseKey, new FarmWorkerInventory.Lease
            {
                Session = c.Session, Peer = c.Peer, Player = c.Player, Character = c.Character,
                Until = SerpentNetwork.Now + 70000000L
            }.Serialize());
            c.Feedback = "";
            return;
        }
        if (s.Pending || s.Dead || player != Player.m_localPlayer || player.GetOwner() != ZNet.GetUID() || !owned || !lease.Active(SerpentNetwork.Now) || s.Revision != c.Revision) return;
        var prepared = PrepareManual(s, player.GetInventory(), c.Action == SerpentNetwork.Action.Put,
            c.Index, c.X, c.Y, c.Data, c.Amount, c.Player, c.Request);
        if (prepared == null) { c.Feedback = "Item changed or inventory has no room."; return; }
        var exchange = prepared.Serialize();
        // The serialized exchange is capped at 16,777,216 bytes (2^24).
        if (exchange.Length > 16777216) { c.Feedback = "That item carries too much data to move. Nothing was moved."; return; }
        // The current phase is saved in ResumePhase so SettleManual can return to it after the
        // exchange.
        s.ResumePhase = s.Phase; s.Phase = SerpentState.FreightStep.Exchange; s.Exchange = exchange;
        s.ExchangePlayer = c.Player; s.Operation = c.Request; s.Status = "Finishing cargo access";
        Save(record, s);
        SettleManual(record, s, true);
        c.Feedback = "";
    }

    /// <summary>
    /// Plans a single manual move on copies and returns null when nothing can move. For example,
    /// putting from a stack of 20 with quantity 5 into a hold with room for 3 moves 3 and leaves 17
    /// in the copied inventory. The result records the player's inventory before and after, the
    /// remaining hold and the moved items.
    /// </summary>
    internal static FarmHarvestState PrepareManual(SerpentState s, Inventory inventory, bool put, int index, int x, int y, byte[] signature, int quantity, long player, Guid request)
    {
        if (s.Pending || quantity < 1 || player == 0 || request == Guid.Empty) return null;
        var cargo = FarmCargo.Unpack(s.Cargo); var bag = Bag(cargo);
        var source = FarmCargo.CopyInventory(inventory);
        List<ItemDrop.ItemData> moved;
        if (put)
        {
            var item = inventory.GetItemAt(x, y);
            // The stack at the grid cell must be unequipped and match the signature the client
            // sent, which rejects commands built against stale contents.
            if (item == null || item.m_equipped || !FarmCargo.Equal(FarmWorkerInventory.Signature(item), signature)) return null;
            var request2 = item.Clone(); request2.m_stack = Math.Min(request2.m_stack, quantity);
            FarmCargo.Transfer(bag, new List<ItemDrop.ItemData> { request2 }, out moved);
            var count = moved.Sum(i => i.m_stack);
            if (count == 0) return null;
            var from = source.GetItemAt(x, y); from.m_stack -= count; if (from.m_stack == 0) source.GetAllItems().Remove(from);
        }
        else
        {
            // Taking uses an index into the unpacked cargo, which matches the hold slot order
            // produced by Bag.
            if (index < 0 || index >= cargo.Count) return null;
            var request2 = cargo[index].Clone(); request2.m_stack = Math.Min(request2.m_stack, quantity);
            FarmCargo.Transfer(source, new List<ItemDrop.ItemData> { request2 }, out moved);
            var count = moved.Sum(i => i.m_stack);
            if (count == 0) return null;
            bag.GetAllItems()[index].m_stack -= count;
            if (bag.GetAllItems()[index].m_stack == 0) bag.GetAllItems().RemoveAt(index);
        }
        return new FarmHarvestState
        {
            Phase = FarmHarvestState.Step.Exchanging, Farm = s.Identity, Worker = s.Identity,
            Anchor = s.TamedPosition, LastPosition = s.Position, Operation = request, InventoryPlayer = player,
            Cargo = s.Cargo, Before = FarmCargo.Pack(inventory.GetAllItems()), After = FarmCargo.Pack(source.GetAllItems()),
            Remaining = FarmCargo.Pack(bag.GetAllItems()), Moved = FarmCargo.Pack(moved)
        };
    }

    /// <summary>
    /// When the command has no player id, this falls back to the local player's id. With neither,
    /// the id is 0, and the main overload rejects it.
    /// </summary>
    internal static FarmHarvestState PrepareManual(SerpentState s, Inventory inventory, SerpentNetwork.Command c) =>
        PrepareManual(s, inventory, c.Action == SerpentNetwork.Action.Put, c.Index, c.X, c.Y, c.Data,
            c.Amount, c.Player != 0 ? c.Player : Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0, c.Request);

    /// <summary>
    /// Runs only on the exchanging player's own client and only for an exchange record whose worker
    /// and operation match this serpent. With apply false, it resolves an exchange that was already
    /// started rather than starting a new one.
    /// </summary>
    internal static void SettleManual(ZDO record, SerpentState s, bool apply)
    {
        var player = Player.m_localPlayer;
        if (!player || player.GetOwner() != ZNet.GetUID() || player.GetPlayerID() != s.ExchangePlayer ||
            !FarmHarvestState.TryRead(s.Exchange, out var exchange) || exchange.Worker != s.Identity || exchange.Operation != s.Operation) return;
        if (!FarmWorkerInventory.SettleExchange(exchange, player.GetInventory(), player.m_customData, apply))
        { Pause(record, s, "Cargo access unresolved; inventory evidence retained"); return; }
        // After settling, the phase returns to where it was before the exchange. A death recorded
        // during the exchange is applied now.
        s.Cargo = exchange.Cargo; s.ClearTransfer(); s.Phase = s.ResumePhase;
        if (s.Dead) MarkDead(s);
        s.Status = s.Dead ? "Recovering serpent cargo" : "Cargo updated";
        Save(record, s);
    }
}
