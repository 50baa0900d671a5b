/*
 * Moves fuel from a post's output chests into an upkeep worker's cargo in two phases. Wanted sizes
 * a request from fire demand minus other workers' cargo, Find picks a chest holding the fuel, and
 * Plan simulates the move on copies. Take stores the before/after chest bytes and cargo under a
 * new operation id, saves the record and calls Settle, which commits through
 * WorkerContainerTransaction and only then swaps in the cargo.
 */
using Fenvelor.Farming;
using Fenvelor.Hauling;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Fenvelor.Upkeep{internal static class UpkeepSupply{internal const string ReceiptKey="fenvelor.upkeep.fuel.receipt.v1";internal const int TakeAmount=20;
/// <summary>
/// Fire demand minus carried fuel, clamped to 1..TakeAmount: wanted 15 and 10 with 8 carried gives
/// 17, with 30 carried gives 1.
/// </summary>
internal static int Amount(IEnumerable<int> wanted,int carried){int x=0;foreach(int f in wanted)x+=f;return Mathf.Clamp(x-carried,1,TakeAmount);}
/// <summary>
/// Only other living slots count, so the taker's own cargo never lowers its request.
/// </summary>
internal static int Wanted(ZDO post,UpkeepScan.Area area,string fuel,UpkeepState taker){int carried=0;foreach(ZDO slot in UpkeepRecord.Slots(post)){UpkeepState s=UpkeepRecord.Peek(slot);if(s!=null&&s.Living&&s.Worker!=taker.Worker)carried+=UpkeepWork.Held(FarmCargo.Unpack(s.Cargo),fuel);}return Amount(area.Fires.Where(f=>f.Fuel==fuel).Select(f=>f.Wanted),carried);}
internal static FarmStorageState.Link Find(ZDO post,string fuel,out bool unloaded){unloaded=false;UpkeepOutputs o=UpkeepOutputs.Of(post);if(o==null)return null;
foreach(FarmStorageState.Link link in o.Chests){if(UpkeepScan.CantReach(link.Hint))continue;
// unloaded reports a chest skipped for not being loaded, so callers can tell waiting apart from no
// fuel.
string fault=UpkeepOutputs.Validate(post,link,out Container chest);if(fault!=null){if(fault=="Not loaded / missing")unloaded=true;continue;}
chest.Load();if(chest.GetInventory().GetAllItems().Any(i=>i.m_dropPrefab&&i.m_dropPrefab.name==fuel))return link;}return null;}
/// <summary>
/// Over-full cargo yields 0 with afterCargo left as an unchanged clone.
/// </summary>
internal static int Plan(Inventory chest,List<ItemDrop.ItemData> cargo,string fuel,int limit,out Inventory afterChest,out List<ItemDrop.ItemData> afterCargo){afterChest=FarmCargo.CopyInventory(chest);afterCargo=cargo.Select(i=>i.Clone()).ToList();if(cargo.Count>UpkeepState.CargoSlots)return 0;
// Largest stacks first; Transfer returns what did not fit, so taken is what the bag accepted.
// Limit 30 caps remaining at 20; stacks of 15 and 12 give 15 then 5, leaving 7 in the second.
Inventory bag=HaulerWork.Bag(cargo,UpkeepState.CargoSlots);int moved=0,remaining=Math.Min(limit,TakeAmount);foreach(ItemDrop.ItemData stack in afterChest.GetAllItems().Where(i=>i.m_dropPrefab&&i.m_dropPrefab.name==fuel).OrderByDescending(i=>i.m_stack).ToList()){if(remaining<=0)break;ItemDrop.ItemData sample=stack.Clone();sample.m_stack=Math.Min(stack.m_stack,remaining);int taken=sample.m_stack-FarmCargo.Transfer(bag,new(){sample},out _).Sum(i=>i.m_stack);if(taken<=0)continue;moved+=taken;remaining-=taken;if(taken==stack.m_stack)afterChest.GetAllItems().Remove(stack);else stack.m_stack-=taken;}
if(moved>0)afterCargo=bag.GetAllItems().ToList();return moved;}
internal static void Take(ZDO record,UpkeepState s,UpkeepNetwork.Command c){
// If the chest is not resolved, a pending transfer is kept; a chest still found by identity within
// 2 units means wait, otherwise the job ends.
var job=s.Current;bool pending=s.Operation!=Guid.Empty;ZDO post=UpkeepRecord.Post(s);Container chest=FarmStorage.Resolve(job.Chest);if(!chest){if(pending){UpkeepWork.Status(record,s,"Taking fuel — chest not loaded here; transfer retained");return;}if(FarmStorage.Find(job.Chest.Position,2f,"fenvelor.storage.identity.v1",job.Chest.Chest,job.Chest.Prefab)is not null){UpkeepWork.Status(record,s,"Waiting for the fuel chest to load");return;}UpkeepWork.Done(record,s,"The fuel chest is gone");return;}
// Only the chest's owner plans or commits.
ZNetView view=WorkerContainerTransaction.View(chest);if(!view.IsOwner())return;
if(pending){Settle(record,s,chest,c);return;}
ZDO worker=UpkeepRecord.Worker(record,s);if(c.Gone||worker==null)return;
string fault=UpkeepOutputs.Validate(post,job.Chest,out _);if(fault!=null&&fault!="Chest in use"&&fault!="Transfer pending"){UpkeepWork.Done(record,s,fault+" — looking for fuel elsewhere");return;}
// 16 is a squared distance, so the worker must be within 4 units.
if((worker.GetPosition()-chest.transform.position).sqrMagnitude>16f){UpkeepWork.Done(record,s,"Too far from the fuel chest — searching again");return;}
if(chest.IsInUse()){UpkeepWork.Status(record,s,"Waiting for the fuel chest (in use)");return;}
if(WorkerResources.Prepared(view.GetZDO())){UpkeepWork.Status(record,s,"Waiting for the fuel chest (another transfer is settling)");return;}
chest.Load();
int moved=Plan(chest.GetInventory(),FarmCargo.Unpack(s.Cargo),job.Fuel,Math.Max(1,job.Found),out Inventory after,out List<ItemDrop.ItemData> afterCargo);
if(moved==0){UpkeepWork.Done(record,s,"No "+UpkeepScan.FuelName(job.Fuel)+" left in "+HaulerUI.ChestName(job.Chest,chest));return;}
s.Operation=Guid.NewGuid();
s.Before=FarmCargo.InventoryBytes(chest.GetInventory());
s.After=FarmCargo.InventoryBytes(after);
s.CargoAfter=FarmCargo.Pack(afterCargo);
job.Found=moved;
s.Status="Taking "+moved+" "+UpkeepScan.FuelName(job.Fuel)+" from "+HaulerUI.ChestName(job.Chest,chest);
// Saving before Settle persists the operation id, so a later call takes the pending path.
UpkeepRecord.Save(record,s);
Settle(record,s,chest,c);
}
private static void Settle(ZDO record,UpkeepState s,Container chest,UpkeepNetwork.Command c){
var job=s.Current;WorkerContainerTransaction.View(chest).GetZDO();
ZPackage receipt=new();HaulerState.WriteGuid(receipt,s.Worker);HaulerState.WriteGuid(receipt,s.Operation);
// The callback requires a present command, a living worker within 4 units (health defaults to 60
// when unset) and a plan that still matches.
bool applied=WorkerContainerTransaction.Commit(chest,s.Worker,s.Operation,c.Until,s.Before,s.After,ReceiptKey+"."+s.SlotIdentity.ToString("N"),receipt.GetArray(),()=>{ZDO who=UpkeepRecord.Worker(record,s);return !c.Gone&&who!=null&&who.GetFloat(ZDOVars.s_health,60f)>0f&&(who.GetPosition()-chest.transform.position).sqrMagnitude<=16f&&StillPlanned(s,chest.GetInventory());},out bool restored,out string reason);
// Neither applied nor restored keeps the transaction for a retry.
if(!applied&&!restored){UpkeepWork.Status(record,s,reason);return;}
int moved=job.Found;string fuel=job.Fuel;
// A restore keeps the old cargo; only an applied change replaces it.
if(applied)s.Cargo=s.CargoAfter;
s.ClearTransaction();
UpkeepWork.Done(record,s,applied?"Took "+moved+" "+UpkeepScan.FuelName(fuel):"Fuel left in the chest (transfer cancelled before item changes)");}
/// <summary>
/// Replays Plan from the Before snapshot and requires the same chest and cargo bytes as stored.
/// </summary>
private static bool StillPlanned(UpkeepState s,Inventory chest){return Plan(FarmCargo.RestoreInventory(s.Before,chest.GetWidth(),chest.GetHeight()),FarmCargo.Unpack(s.Cargo),s.Current.Fuel,s.Current.Found,out Inventory after,out List<ItemDrop.ItemData> cargo)>0&&FarmCargo.Equal(FarmCargo.InventoryBytes(after),s.After)&&FarmCargo.Equal(FarmCargo.Pack(cargo),s.CargoAfter);}}}
