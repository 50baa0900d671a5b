/*
 * Plans, checks and commits a forage worker's deposit into a chest. Plan simulates the deposit on
 * copies; DepositStillAllowed replays it from the recorded before-state and requires the exact
 * recorded results; Allowed checks range and player access. Settle commits through
 * WorkerContainerTransaction with these checks as its last guard, then updates and saves the
 * worker state.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Foraging {
  internal static class ForageDelivery {
    /// <summary>
    /// Prefix of the chest receipt key; Settle appends the slot identity so each slot has its own
    /// receipt.
    /// </summary>
    internal const string ReceiptKey = "fenvelor.forage.chest.receipt.v1";
    /// <summary>
    /// Works on a copy of the chest and clones of the cargo, so neither the chest nor the state
    /// changes; returns true only when Deposit reports a non-empty holder list.
    /// </summary>
    internal static bool Plan(ForageState s, ZDO chestZdo, Inventory chest,
      out Inventory afterChest, out List<ItemDrop.ItemData> afterCargo) {
      afterChest = FarmCargo.CopyInventory(chest);
      List<ItemDrop.ItemData> before = FarmCargo.Unpack(s.Cargo);
      List<ItemDrop.ItemData> afterHolder;
      afterCargo = WorkerChestFilter.Deposit(chestZdo, afterChest,
        before.Select(i => i.Clone()).ToList(), out afterHolder);
      return afterHolder.Count > 0;
    }
    internal static bool DepositStillAllowed(ForageState s, ZDO chestZdo,
        Inventory chest, HaulerFilter filter) {
      // A missing filter, or one whose revision changed since planning, rejects the deposit.
      if (filter == null || filter.Revision != s.FilterRevision) return false;
      // Rebuilds the chest from the saved before-state at the live chest's size and replays the
      // plan; the deposit stays allowed only if the results match the saved after-bytes and
      // after-cargo exactly.
      Inventory freshChest = FarmCargo.RestoreInventory(s.Before,
        chest.GetWidth(), chest.GetHeight());
      Inventory plannedChest;
      List<ItemDrop.ItemData> plannedCargo;
      return Plan(s, chestZdo, freshChest,
          out plannedChest, out plannedCargo)
        && FarmCargo.Equal(FarmCargo.InventoryBytes(plannedChest), s.After)
        && FarmCargo.Equal(FarmCargo.Pack(plannedCargo), s.CargoAfter);
    }
    /// <summary>
    /// The chest must lie within the post's radius, and the link's player must have access to the
    /// chest, to the chest's position and to the post's position.
    /// </summary>
    internal static bool Allowed(ZDO post, FarmStorageState.Link link, Container chest) {
      if (post == null || link == null || !chest) return false;
      float radius = ForagePost.Radius(post);
      Vector3 postPosition = post.GetPosition();
      return ForagePost.Inside(postPosition, chest.transform.position, radius)
        && chest.CheckAccess(link.Player)
        && FarmSettingsNetwork.HasAccess(chest.transform.position, link.Player)
        && FarmSettingsNetwork.HasAccess(postPosition, link.Player);
    }
    internal static void Settle(ZDO record, ForageState s, ForageNetwork.Command c) {
      Container chest = FarmStorage.Resolve(s.PendingChest);
      // Only the chest's owner can commit; otherwise the transaction is kept and only the status
      // changes.
      if (!chest || !chest.IsOwner()) {
        ForageWork.Status(record, s, "Transfer pending — original chest unavailable"); return;
      }
      ZDO chestZdo = chest.GetComponent<ZNetView>().GetZDO();
      ZPackage payload = new ZPackage();
      HaulerState.WriteGuid(payload, s.Worker);
      HaulerState.WriteGuid(payload, s.Operation);
      string error;
      bool inventoryChanged;
      bool committed = WorkerContainerTransaction.Commit(
        chest, s.Worker, s.Operation,
        c.Until, s.Before, s.After, ReceiptKey + "." + s.SlotIdentity.ToString("N"),
        payload.GetArray(), delegate {
        ZDO body = ForageRecord.Worker(record, s);
        ZDO currentPost = ForageRecord.Post(s);
        // Re-checks inside the commit: command not gone, body present with health above 0 (read as
        // 60 when unset), access still allowed, body within 4 m (16 squared) and the replayed plan
        // unchanged.
        if (c.Gone || body == null || body.GetFloat(ZDOVars.s_health, 60f) <= 0f
            || !Allowed(currentPost, s.PendingChest, chest)) return false;
        if ((body.GetPosition() - chest.transform.position).sqrMagnitude > 16f) return false;
        return DepositStillAllowed(s, chestZdo, chest.GetInventory(),
          WorkerChestFilter.Read(chestZdo));
      }, out inventoryChanged, out error);
      // With nothing committed and the inventory unchanged, the transaction is kept for another
      // attempt and the error becomes the status.
      if (!committed && !inventoryChanged) {
        ForageWork.Status(record, s, error); return;
      }
      if (committed) {
        s.Cargo = s.CargoAfter;
        s.LastChest = s.PendingChest.Chest;
      }
      s.ClearTransaction();
      s.DeliverLink = null;
      // Empty cargo resets the work; leftover cargo returns the worker to Idle with an immediate
      // retry.
      if (FarmCargo.Empty(s.Cargo)) {
        s.ResetWork();
        s.Status = committed ? "Delivered" : "Transfer cancelled before item changes";
      } else {
        s.Phase = ForageState.Step.Idle;
        s.Status = committed ? "Storage full" : "Transfer cancelled before item changes";
        s.RetryAt = ForageNetwork.Now;
      }
      ForageRecord.Save(record, s);
    }
  }
}
