/*
 * Applies forage cargo commands to a worker's record and computes item exchanges between the
 * worker and a player. Execute checks each request against the record's lease and the player's
 * identity, health, range and access. It then writes or clears the lease, or, for a put or take,
 * stores a prepared exchange on the state and settles it. Prepare works only on unpacked copies
 * and is also used by the panel as a dry run. Settle applies the stored exchange to the local
 * player's inventory and commits the new cargo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.Hauling;
using UnityEngine;

namespace Fenvelor.Foraging;

internal static class ForageInventory {
  internal static void Execute(ZDO record, ForageState s, ForageNetwork.Command c) {
    // Default failure text; it is cleared to empty only when an exchange is stored.
    if (c.Action == ForageNetwork.Action.Take || c.Action == ForageNetwork.Action.Put)
      c.Feedback = "Inventory access changed; select the stack again.";
    var player = FarmRecoveryRecord.Instance<Player>(ZDOMan.instance.GetZDO(c.Character));
    var worker=ForageRecord.Worker(record,s); var holder=FarmWorkerInventory.ReadLease(record); bool active=holder!=null && holder.Matches(c.Session,c.Peer,c.Player,c.Character);
    // Close releases the lease only if this session holds it, and skips the other checks.
    if (c.Action==ForageNetwork.Action.Close) {
      if (active) record.Set("fenvelor.worker.inventory.lease.v1",Array.Empty<byte>());
      return;
    }
    // A missing health value reads as 60, so it passes. The 6 m range is tighter than the panel's
    // 8 m.
    if (player==null || player.IsDead() || player.GetOwner()!=c.Peer || player.GetPlayerID()!=c.Player || worker==null ||
        worker.GetFloat(ZDOVars.s_health,60)<=0 || s.Worker!=c.WorkerToken || c.Session==Guid.Empty ||
        (player.transform.position-worker.GetPosition()).sqrMagnitude>6*6 ||
        !FarmSettingsNetwork.HasAccess(s.Anchor,c.Player) || !FarmSettingsNetwork.HasAccess(worker.GetPosition(),c.Player))
      return;
    if (c.Action==ForageNetwork.Action.Open) {
      // A live lease held by another session blocks this one.
      if (holder!=null && holder.Active(ForageNetwork.Now) && !active) return;
      record.Set("fenvelor.worker.inventory.lease.v1",new FarmWorkerInventory.Lease { Session=c.Session, Peer=c.Peer, Player=c.Player, Character=c.Character, Until=ForageNetwork.Now+7*TimeSpan.TicksPerSecond}.Serialize());
      return;
    }
    // Item moves run only on the client that owns the requesting player's character, under a live
    // lease, and never while another exchange is pending.
    if (s.Pending || player!=Player.m_localPlayer || player.GetOwner()!=ZNet.GetUID() || !active || !holder.Active(ForageNetwork.Now)) return;
    var exchange=Prepare(s,player.GetInventory(),c);
    if (exchange==null) { c.Feedback="Item changed or inventory has no room."; return; }
    c.Feedback="";
    // The worker drops its current target so the exchange phase replaces any work in progress.
    if (s.Current != null) ForageScan.Release(s.Current.Target, s.Worker);
    s.Current=null; s.DeliverLink=null;
    s.Exchange=exchange.Serialize(); s.ExchangePlayer=c.Player; s.Operation=c.Request; s.Phase=ForageState.Step.Exchange; s.Status="Transfer pending";
    ForageRecord.Save(record,s); Settle(record,s,true);
  }

  internal static FarmHarvestState Prepare(ForageState s, Inventory inventory, ForageNetwork.Command c) {
    // A take with index below five addresses the held list; otherwise the cargo list, offset by
    // five.
    bool put=c.Action==ForageNetwork.Action.Put, player=!put && c.Index<5;
    var cargo=FarmCargo.Unpack(s.Cargo); var held=FarmCargo.Unpack(s.Held); if (put && cargo.Count>10) return null;
    var list=player?held:cargo;
    var bag=HaulerWork.Bag(list,player?5:Math.Max(10,cargo.Count));
    // remote is a copy of the player inventory, so nothing real changes here; Before and After
    // record both sides.
    var remote=FarmCargo.CopyInventory(inventory); List<ItemDrop.ItemData> moved;
    if (put) {
      var source=inventory.GetItemAt(c.X,c.Y);
      if (source==null || source.m_equipped || !FarmCargo.Equal(FarmWorkerInventory.Signature(source),c.Data)) return null;
      // Amount is clamped to the stack. If a 20-stack is put and the bag takes 12, the copied slot
      // keeps 8.
      var item=source.Clone(); item.m_stack=Math.Min(item.m_stack,c.Amount);
      FarmCargo.Transfer(bag,new List<ItemDrop.ItemData>{item},out moved);
      int sentAmount=moved.Sum(i=>i.m_stack); if (sentAmount==0) return null;
      var slotted=remote.GetItemAt(c.X,c.Y); slotted.m_stack-=sentAmount; if (slotted.m_stack==0) remote.GetAllItems().Remove(slotted);
    } else {
      int index=c.Index-(player?0:5); if (index<0 || index>=list.Count) return null;
      var item=list[index].Clone(); item.m_stack=Math.Min(item.m_stack,c.Amount);
      FarmCargo.Transfer(remote,new List<ItemDrop.ItemData>{item},out moved);
      int receivedAmount=moved.Sum(i=>i.m_stack); if (receivedAmount==0) return null;
      bag.GetAllItems()[index].m_stack-=receivedAmount; if (bag.GetAllItems()[index].m_stack==0) bag.GetAllItems().RemoveAt(index);
    }
    return new FarmHarvestState { Phase=FarmHarvestState.Step.Exchanging,Worker=s.Worker,Farm=s.Post,Anchor=s.Anchor,LastPosition=s.LastPosition,Operation=c.Request,
      InventoryPlayer=c.Player,Cargo=s.Cargo,Held=s.Held,Before=FarmCargo.Pack(inventory.GetAllItems()),After=FarmCargo.Pack(remote.GetAllItems()),
      Remaining=FarmCargo.Pack(player?cargo:bag.GetAllItems()),HeldRemaining=FarmCargo.Pack(player?bag.GetAllItems():held),Moved=FarmCargo.Pack(moved)};
  }

  internal static void Settle(ZDO record,ForageState s,bool apply) {
    var player=Player.m_localPlayer; FarmHarvestState exchange;
    if (player==null || player.GetOwner()!=ZNet.GetUID() || player.GetPlayerID()!=s.ExchangePlayer || !FarmHarvestState.TryRead(s.Exchange,out exchange)) return;
    // If settling fails, the inventories are left as they are and the exchange stays recorded.
    if (!FarmWorkerInventory.SettleExchange(exchange,player.GetInventory(),player.m_customData,apply)) { ForageWork.Status(record,s,"Player transfer unresolved — inventories retained"); return; }
    s.Cargo=exchange.Cargo; s.Held=exchange.Held; s.ClearTransaction(); s.ResetWork(); ForageRecord.Save(record,s);
  }
}
