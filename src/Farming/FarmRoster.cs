/*
 * Keeps a roster of spirit worker slots for a post as a byte array on the post's ZDO, and answers
 * occupancy and capacity questions from it. Read decodes the roster; when none is stored, it
 * builds slot 0 from the single-spirit key and the post's Target connection. Most query methods
 * re-read the roster on every call and judge each slot through Worker and Vacant. Write and
 * Migrate are the only methods that store anything, and both act only on the owning peer.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Fenvelor.Planting;
namespace Fenvelor.Farming{
internal static class FarmRoster{
 internal const string Key="fenvelor.farm.roster.v1";
 internal static bool Read(ZDO post,out Record value){
  value=null; if(post==null)return false;
  var bytes=post.GetByteArray(Key,null);
  // Planting posts get four slots and others two. A two-slot roster on a planting post leaves
  // slots 2 and 3 at their defaults, while a four-slot roster on any other post is rejected below.
  var roster=new Record(WorkerContext.IsPlanting(post)?4:2);
  if(bytes==null){
   if(!FarmSpiritState.TryRead(post.GetByteArray("fenvelor.spirit.v1",null),out roster.Slots[0]))return false;
   roster.Hints[0]=post.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target); value=roster; return true;
  }
  // Each slot takes 60 bytes after the 4-byte version: 40 bytes of spirit state, an 8-byte and a
  // 4-byte ZDOID part, and an 8-byte order tick, so only 124 or 244 bytes can decode.
  if(bytes.Length!=4+60*2&&bytes.Length!=4+60*4)return false;
  using(var stream=new MemoryStream(bytes,false))
  using(var reader=new BinaryReader(stream)){
   // Version 1 means two slots and version 2 means four, matching what Record.Serialize writes.
   int version=reader.ReadInt32(); int count=version==2?4:version==1?2:0;
   if(count==0||bytes.Length!=4+count*60||count>roster.Slots.Length)return false;
   for(int i=0;i<count;i++){
    if(!FarmSpiritState.TryRead(reader.ReadBytes(40),out roster.Slots[i]))return false;
    roster.Hints[i]=new ZDOID(reader.ReadInt64(),reader.ReadUInt32());
    roster.Order[i]=reader.ReadInt64();
    if(roster.Order[i]<0)return false;
   }
   // Two slots claiming the same non-empty request make the whole roster unreadable.
   if(roster.Slots.Where(x=>x.Request!=Guid.Empty).GroupBy(x=>x.Request).Any(g=>g.Count()>1))return false;
   value=roster; return true;
  }
 }
 /// <summary>
 /// Returns null unless the slot is Summoned with a request. The stored id is the Target connection
 /// for slot 0 and the hint for other slots, and it is accepted only when that ZDO's token equals
 /// the request in 32-digit "N" form. Otherwise the lookup goes to FarmStorage.Find within 40 units
 /// of the post, using the prefab hash chosen by post kind.
 /// </summary>
 internal static ZDO Worker(ZDO post,Record roster,int slot){
  var request=roster.Slots[slot].Request; if(request==Guid.Empty||roster.Slots[slot].Status!=FarmSpiritState.Stage.Summoned)return null;
  var zdos=ZDOMan.instance?.GetZDO(slot==0?post.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target):roster.Hints[slot]);
  if(zdos!=null&&zdos.GetString("fenvelor.spirit.token","")==request.ToString("N"))return zdos;
  return FarmStorage.Find(post.GetPosition(),40f,"fenvelor.spirit.token",request,(WorkerContext.IsTreePost(post)?"Fenvelor_TreeSpirit":WorkerContext.IsCropPost(post)?"Fenvelor_PlantSpirit":"Fenvelor_Spirit").GetStableHashCode());
 }
 /// <summary>
 /// A summoned slot is vacant only when its worker's health is at or below zero (60 when unset),
 /// its hinted ZDO is in the dead list, or its recovery record is in the Dead phase. A summoned
 /// worker that can't be found and has none of these marks stays occupied.
 /// </summary>
 internal static bool Vacant(ZDO post,Record r,int slot){
  if(r.Slots[slot].Status!=FarmSpiritState.Stage.Summoned)return true;
  var worker=Worker(post,r,slot);
  if(worker!=null)return worker.GetFloat(ZDOVars.s_health,60)<=0;
  if(r.Hints[slot]!=ZDOID.None&&ZDOMan.instance.m_deadZDOs.ContainsKey(r.Hints[slot]))return true;
  var recovery=FarmRecoveryRecord.Read(FarmRecoveryRecord.Find(post.GetPosition(),r.Slots[slot].Request));
  return recovery?.Phase==FarmHarvestState.Step.Dead;
 }
 internal static int Living(ZDO post)=>Read(post,out var roster)?Enumerable.Range(0,roster.Slots.Length).Count(i=>{var worker=Worker(post,roster,i);return worker!=null&&worker.GetFloat(ZDOVars.s_health,60)>0;}):0;
 internal static bool Linked(ZDO post,ZDO worker)=>Slot(post,worker)>=0;
 internal static int Slot(ZDO post,ZDO worker){
  Record r; if(worker==null||!Read(post,out r))return -1;
  for(int i=0;i<r.Slots.Length;i++)if(r.Slots[i].Status==FarmSpiritState.Stage.Summoned&&r.Slots[i].Request.ToString("N")==worker.GetString("fenvelor.spirit.token","")) return i;
  return -1;
 }
 internal static bool ReadSlot(ZDO post,int slot,out FarmSpiritState state){state=null; if(slot<0||!Read(post,out var r)||slot>=r.Slots.Length)return false; state=r.Slots[slot]; return true;}
 /// <summary>
 /// A slot already holding this request is returned before any capacity check, so a repeated
 /// request gets the same slot. For example, with capacity 1 and slot 0 reserved until a later
 /// tick, active is 1 and the result is -1, even though slot 1 is empty.
 /// </summary>
 internal static int Available(ZDO post,Guid request,long now){
  Record r; if(!Read(post,out r))return -1; int capacity=Capacity(post); for(int i=0;i<r.Slots.Length;i++)if(r.Slots[i].Request==request)return i;
  int active=0; for(int i=0;i<r.Slots.Length;i++)if(!Vacant(post,r,i)||(r.Slots[i].Status==FarmSpiritState.Stage.Reserved&&r.Slots[i].Until>now))active++;
  if(active>=capacity)return -1;
  for(int i=0;i<r.Slots.Length;i++)if(Vacant(post,r,i)&&(r.Slots[i].Status!=FarmSpiritState.Stage.Reserved||r.Slots[i].Until<=now))return i; return -1;
 }
 /// <summary>
 /// Counts active slots the same way Available does, but skips the given slot and uses the current
 /// network time, so it tells whether that slot may become active.
 /// </summary>
 internal static bool CapacityAllows(ZDO post,int slot){
  Record r; if(!Read(post,out r)||slot<0||slot>=r.Slots.Length)return false; int active=0;
  for(int i=0;i<r.Slots.Length;i++)if(i!=slot&&(!Vacant(post,r,i)||(r.Slots[i].Status==FarmSpiritState.Stage.Reserved&&r.Slots[i].Until>ZNet.instance.GetTime().Ticks)))active++;
  return active<Capacity(post);
 }
 /// <summary>
 /// A post whose roster can't be read counts as occupied.
 /// </summary>
 internal static bool AnyOccupied(ZDO post)=>!Read(post,out Record r)||Enumerable.Range(0,r.Slots.Length).Any(i=>!Vacant(post,r,i));
 /// <summary>
 /// Occupied slots are ranked by Order, then by index, and the first Capacity of them keep their
 /// place. With capacity 1, slot 1 at order 100 and slot 0 at order 200, only slot 0's worker is
 /// extra.
 /// </summary>
 internal static bool RetireExtra(ZDO post,ZDO worker)=>Read(post,out Record r)&&worker!=null&&Enumerable.Range(0,r.Slots.Length).Where(i=>!Vacant(post,r,i)).OrderBy(i=>r.Order[i]).ThenBy(i=>i).Skip(Capacity(post)).Any(i=>worker.GetString("fenvelor.spirit.token","")==r.Slots[i].Request.ToString("N"));
 /// <summary>
 /// Stores the roster when it came from the single-spirit fallback, or when a found worker's uid
 /// differs from its hint, so later lookups by hint find it directly.
 /// </summary>
 internal static void Migrate(ZDO post){
  Record r; if(post==null||post.GetOwner()!=ZNet.GetUID()||PlantPostSplit.Pending(post)||!Read(post,out r))return;
  var bytes=post.GetByteArray(Key,null); bool changed=bytes==null;
  for(int i=0;i<r.Slots.Length;i++){var worker=Worker(post,r,i);if(worker!=null&&r.Hints[i]!=worker.m_uid){r.Hints[i]=worker.m_uid;changed=true;}}
  if(changed)post.Set(Key,r.Serialize());
 }
 /// <summary>
 /// Non-planting posts allow 1 worker, or 2 when the companion flag is set. Planting posts take
 /// their capacity from WorkerUpgrades.
 /// </summary>
 internal static int Capacity(ZDO post)=>!WorkerContext.IsPlanting(post)?post.GetBool("fenvelor.farm.companion.active",false)?2:1:WorkerUpgrades.PlantCapacity(post);
 internal static void Write(ZDO post,int slot,FarmSpiritState state,ZDOID worker){
  // Throws instead of returning false, so a caller can't go on as if a peer that doesn't own the
  // post had stored the slot.
  if(post.GetOwner()!=ZNet.GetUID()||!Read(post,out Record r)||slot<0||slot>=r.Slots.Length)throw new InvalidOperationException("Farm roster authority unavailable");
  // Order is stamped only for Summoned, and RetireExtra ranks by it.
  r.Slots[slot]=state; r.Hints[slot]=worker; if(state.Status==FarmSpiritState.Stage.Summoned)r.Order[slot]=ZNet.instance.GetTime().Ticks;
  post.Set(Key,r.Serialize());
  // Slot 0 is mirrored to the single-spirit key and the Target connection, because Read's fallback
  // and Worker's slot-0 lookup read those instead of the roster.
  if(slot==0){post.Set("fenvelor.spirit.v1",state.Serialize()); post.SetConnection(ZDOExtraData.ConnectionType.Target,worker);}
 }
 internal sealed class Record{
  internal FarmSpiritState[] Slots; internal ZDOID[] Hints; internal long[] Order;
  internal Record():this(2){}
  /// <summary>
  /// Slots, Hints and Order are parallel arrays indexed by slot number.
  /// </summary>
  internal Record(int count){Slots=Enumerable.Range(0,count).Select(_=>new FarmSpiritState()).ToArray();Hints=new ZDOID[count];Order=new long[count];}
  internal byte[] Serialize(){
   using(var stream=new MemoryStream()) using(var writer=new BinaryWriter(stream)){
    writer.Write(Slots.Length==2?1:2);
    for(int i=0;i<Slots.Length;i++){
     writer.Write(Slots[i].Serialize());
     writer.Write(Hints[i].UserID);writer.Write(Hints[i].ID);
     writer.Write(Order[i]);
    }
    return stream.ToArray();
   }
  }
 }
}}
