/*
 * Plans and commits a worker's cargo deposit into a chest as a transaction that is re-checked at
 * commit time. Plan computes the chest and cargo after a filtered deposit. DepositStillAllowed
 * replays that plan from the saved before-image and requires byte-identical results. Settle
 * commits through the container transaction, then updates and saves the worker state.
 */
using Fenvelor.Farming;
using Fenvelor.Hauling;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Upkeep
{
    internal static class UpkeepDelivery
    {
        internal const string ReceiptKey = "fenvelor.upkeep.chest.receipt.v1";
        internal static bool Plan(UpkeepState s,ZDO chestZdo,Inventory chest,out Inventory afterChest,out List<ItemDrop.ItemData> afterCargo)
        {
            // Both chest and cargo are planned on copies, so the live chest is untouched. Cargo
            // over the saved slot count throws.
            afterChest = FarmCargo.CopyInventory(chest); List<ItemDrop.ItemData> cargo = FarmCargo.Unpack(s.Cargo); if(cargo.Count>UpkeepState.CargoSlots) throw new InvalidDataException("Hallmender cargo exceeds saved capacity; retained");
            afterCargo=WorkerChestFilter.Deposit(chestZdo,afterChest,cargo.Select(i=>i.Clone()).ToList(),out List<ItemDrop.ItemData> deposited);return deposited.Count>0;
        }
        internal static bool DepositStillAllowed(UpkeepState s,ZDO chestZdo,Inventory chest,HaulerFilter filter)
        {
            // A missing filter, or one changed since planning, rejects the deposit.
            if(filter==null||filter.Revision!=s.FilterRevision)return false;
            Inventory restored=FarmCargo.RestoreInventory(s.Before,chest.GetWidth(),chest.GetHeight());
            // Passes only if replaying from the saved before-image gives exactly the saved chest
            // and cargo bytes.
            return Plan(s,chestZdo,restored,out Inventory after,out var cargoAfter)&&FarmCargo.Equal(FarmCargo.InventoryBytes(after),s.After)&&FarmCargo.Equal(FarmCargo.Pack(cargoAfter),s.CargoAfter);
        }
        internal static bool Allowed(ZDO post,FarmStorageState.Link link,Container chest)
        {
            // The chest must lie within the post's radius, and the linked player needs chest
            // access and area access at both the chest and the post.
            if(post==null||link==null||!chest)return false;float radius=UpkeepPost.Radius(post);Vector3 pos=post.GetPosition();return UpkeepPost.Inside(pos,chest.transform.position,radius)&&chest.CheckAccess(link.Player)&&FarmSettingsNetwork.HasAccess(chest.transform.position,link.Player)&&FarmSettingsNetwork.HasAccess(pos,link.Player);
        }
        internal static void Settle(ZDO record,UpkeepState s,UpkeepNetwork.Command c)
        {
            // Only the chest's owner settles. Otherwise the transaction stays pending.
            Container chest=FarmStorage.Resolve(s.PendingChest); if(!chest||!chest.IsOwner()){UpkeepWork.Status(record,s,"Transfer pending — original chest unavailable");return;}
            ZDO chestZdo=chest.GetComponent<ZNetView>().GetZDO(); ZPackage data=new ZPackage();HaulerState.WriteGuid(data,s.Worker);HaulerState.WriteGuid(data,s.Operation);
            // Checked again at commit: the worker is not gone and has health above zero, the chest
            // is still allowed, the worker is within 4 m (squared distance 16), and the deposit is
            // unchanged.
            bool applied=WorkerContainerTransaction.Commit(chest,s.Worker,s.Operation,c.Until,s.Before,s.After,ReceiptKey+"."+s.SlotIdentity.ToString("N"),data.GetArray(),()=>{ZDO live=UpkeepRecord.Worker(record,s),post=UpkeepRecord.Post(s);return !c.Gone&&live!=null&&live.GetFloat(ZDOVars.s_health,60f)>0&&Allowed(post,s.PendingChest,chest)&&(live.GetPosition()-chest.transform.position).sqrMagnitude<=16f&&DepositStillAllowed(s,chestZdo,chest.GetInventory(),WorkerChestFilter.Read(chestZdo));},out bool removed,out string reason);
            // When the commit neither applied nor removed anything, the transaction is kept for a
            // later attempt.
            if(!applied&&!removed){UpkeepWork.Status(record,s,reason);return;}
            if(applied){s.Cargo=s.CargoAfter; s.LastChest=s.PendingChest.Chest;}
            s.ClearTransaction();s.DeliverLink=null;
            // Empty cargo resets the work. Leftover cargo returns the worker to idle with an
            // immediate retry.
            if(FarmCargo.Empty(s.Cargo)){s.ResetWork();s.Status=applied?"Returned spare fuel":"Transfer cancelled before item changes";} else {s.Phase=UpkeepState.Step.Idle;s.Status=applied?"Storage full":"Transfer cancelled before item changes";s.RetryAt=UpkeepNetwork.Now;}
            UpkeepRecord.Save(record,s);
        }
    }
}
