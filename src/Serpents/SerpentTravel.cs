/*
 * Moves cargo serpents along their stored routes and hands them to depot work between legs. Update
 * runs only on the server: it finds tamed records in small batches, then ticks them round-robin
 * for about two milliseconds per frame. Each tick reads cached state through Read, which reparses
 * only when the stored byte array changes. Serpents without a loaded body advance virtually along
 * the route. Loaded bodies are steered by Physical on their owner, which projects the body onto
 * the route and flags the route as blocked after twelve seconds without progress. Both paths share
 * the per-record Track timers and write back through Save.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.Linq;using Fenvelor.Farming;using UnityEngine;
namespace Fenvelor.Serpents{internal sealed class SerpentTravel:MonoBehaviour{internal const float CruiseSpeed=24f;internal const float RetrySeconds=60f;internal const string BlockedKey="rb_serpent_route_blocked";internal static SerpentTravel Instance;private readonly Dictionary<ZDOID,Track> tracks=new Dictionary<ZDOID,Track>();private readonly List<ZDO> records=new List<ZDO>(),activityRecords=new List<ZDO>();private readonly List<ZDOID> discovered=new List<ZDOID>();private readonly HashSet<ZDOID> known=new HashSet<ZDOID>();private readonly Stopwatch budget=new Stopwatch();private ZNet world;private int cursor;private int discoveryCursor;private float nextScan;
/// <summary>
/// Per-record cache. Image is the byte array last parsed into State, and Distances holds the
/// route's cumulative lengths. The float fields are unscaled times used for throttling, stuck
/// detection and the blocked retry.
/// </summary>
private sealed class Track{internal byte[] Image;internal SerpentState State;internal double[] Distances;internal float LastTick,NextWork,NextSave,LastMoved,LastDrive,BlockedAt;internal Vector3 LastPosition;internal SerpentState.FreightStep LastPhase;}
/// <summary>
/// Watch lists a record right away, and the known set keeps discovery from listing it a second time
/// later.
/// </summary>
private void Awake(){Instance=this;}private void OnDestroy(){if(Instance==this)Instance=null;}internal static IEnumerable<ZDO> Known=>Instance?Instance.records:Enumerable.Empty<ZDO>();internal static void Watch(ZDO record){if(Instance&&record!=null&&SerpentRecord.Marked(record)&&Instance.known.Add(record.m_uid))Instance.records.Add(record);}
/// <summary>
/// A new ZNet instance means a different world session, so all cached records and cursors are
/// dropped. Discovery resolves at most 16 ids per 0.1 s step, and records are then ticked until 2
/// ms of this frame is used.
/// </summary>
private void Update(){if(world!=ZNet.instance){world=ZNet.instance;tracks.Clear();records.Clear();discovered.Clear();known.Clear();cursor=discoveryCursor=0;nextScan=0f;}SerpentRecovery.TickMap();if(!world||!world.IsServer()||ZDOMan.instance==null||!ZNetScene.instance||!ZoneSystem.instance)return;budget.Restart();if(Time.unscaledTime>=nextScan){nextScan=Time.unscaledTime+0.1f;if(discoveryCursor<discovered.Count){for(int n=0;n<16&&discoveryCursor<discovered.Count;n++){ZDO z=ZDOMan.instance.GetZDO(discovered[discoveryCursor++]);if(SerpentRecord.Marked(z)&&known.Add(z.m_uid))records.Add(z);}
// Once a batch is finished, the next full rescan waits 5 s, and an empty scan also adds 5 s.
// Removing a stale record steps the cursor back, so the next record moves into that slot and is
// not skipped.
if(discoveryCursor>=discovered.Count)nextScan=Time.unscaledTime+5f;}else{discovered.Clear();discoveryCursor=0;discovered.AddRange(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int,"rb_serpent_tamed".GetStableHashCode()));if(discovered.Count==0)nextScan+=5f;}}for(int n=0;n<records.Count&&budget.Elapsed.TotalMilliseconds<2;n++){cursor%=records.Count;ZDO z=records[cursor++];if(z==null||!z.IsValid()||!SerpentRecord.Marked(z)){if(z!=null){known.Remove(z.m_uid);tracks.Remove(z.m_uid);}
records.RemoveAt(--cursor);n--;continue;}Tick(z);}}
/// <summary>
/// Arrays are compared by reference, so State is reparsed only when the record returns a different
/// array. A phase change restarts the elapsed and stuck timers from the current position.
/// </summary>
private Track Read(ZDO z){Track track;if(!tracks.TryGetValue(z.m_uid,out track))tracks.Add(z.m_uid,track=new Track{LastTick=Time.unscaledTime,LastMoved=Time.unscaledTime,LastPosition=z.GetPosition()});byte[] image=z.GetByteArray("fenvelor.serpent.state.v1");if(image!=track.Image){track.Image=image;track.State=SerpentRecord.Read(z);track.Distances=track.State?.Route==null?null:Cumulative(track.State.Route.Points);if(track.State!=null&&track.LastPhase!=track.State.Phase){track.LastPhase=track.State.Phase;track.LastMoved=track.LastTick=Time.unscaledTime;track.LastPosition=z.GetPosition();}}return track;}
/// <summary>
/// Entry i holds the route length up to point i. For example, consecutive gaps of 10 and 15 give
/// [0, 10, 25].
/// </summary>
internal static double[] Cumulative(IList<Vector3> path){double[] lengths=new double[path.Count];for(int i=1;i<lengths.Length;i++)lengths[i]=lengths[i-1]+SerpentRoute.Distance(path[i-1],path[i]);return lengths;}
/// <summary>
/// A binary search finds the segment around the given distance. With [0, 10, 25] and distance 15,
/// low is 1 and high is 2, so the point lies a third of the way along that segment. A zero-length
/// segment returns its end point.
/// </summary>
internal static Vector3 At(IList<Vector3> path,double[] lengths,double distance){if(path.Count==0)throw new ArgumentException("Empty route");if(distance<=0)return path[0];if(distance>=lengths[lengths.Length-1])return path[path.Count-1];int low=0,high=lengths.Length-1;while(high-low>1){int index=(low+high)/2;if(lengths[index]<=distance)low=index;else high=index;}double span=lengths[high]-lengths[low];return Vector3.Lerp(path[low],path[high],span<=1e-5?1f:(float)((distance-lengths[low])/span));}
/// <summary>
/// Elapsed is clamped to 0–1 s, so one step moves at most 24 units, and the result stays within
/// 0..length. For example, progress 10 reversing with 2 s elapsed gives 0.
/// </summary>
internal static double Advance(double progress,double length,bool reverse,float elapsed)=>Math.Max(0,Math.Min(length,progress+(reverse?-1:1)*CruiseSpeed*Math.Max(0,Math.Min(1,elapsed))));
internal static bool Arrived(double progress,double length,bool reverse)=>reverse?progress<=.001:progress>=length-.001;
/// <summary>
/// Resetting LastTick while the serpent is busy or its inventory is open stops the paused time from
/// becoming one long jump later. A dead serpent goes to depot work when pending, finishes recovery
/// when this peer owns it, and is claimed when outside player areas.
/// </summary>
private void Tick(ZDO z){Track track=Read(z);SerpentState state=track.State;if(state==null)return;float elapsed=Time.unscaledTime-track.LastTick;if(state.TravelMode!=SerpentState.Mode.Cargo&&!state.Dead){SerpentActivity.Instance?.Settle(state.Identity);return;}if(SerpentNetwork.IsBusy(z.m_uid)||FarmWorkerInventory.IsOpen(z,SerpentNetwork.Now)){track.LastTick=Time.unscaledTime;return;}if(state.Dead){if(state.Pending)Depot(z,track);else if(z.GetOwner()==ZNet.GetUID())SerpentRecovery.Finish(z,state);else if(!SerpentActivity.PlayerArea(z.GetPosition()))Claim(z);else SerpentNetwork.Instance?.ScheduleWork(z);return;}
if(state.Phase!=SerpentState.FreightStep.Sailing){track.LastTick=Time.unscaledTime;Depot(z,track);return;}
SerpentActivity.Instance?.Settle(state.Identity);if(state.Route==null||SerpentActivity.PlayerArea(z.GetPosition())){track.LastTick=Time.unscaledTime;return;}
// A blocked route is retried only after 60 s and only once this peer owns the record. Loaded
// bodies are left to Physical. Virtual steps run at most every 0.25 s and pause while a driver or
// passenger is set.
if(z.GetBool(BlockedKey,false)){track.LastTick=Time.unscaledTime;if(Time.unscaledTime-track.BlockedAt<RetrySeconds)return;if(z.GetOwner()!=ZNet.GetUID())Claim(z);if(z.GetOwner()!=ZNet.GetUID())return;Unblock(z,state,track);}if(ZNetScene.instance.HaveInstance(z)){if(z.GetOwner()!=ZNet.GetUID())Claim(z);track.LastTick=Time.unscaledTime;return;}if(elapsed<.25f)return;track.LastTick=Time.unscaledTime;if(z.GetOwner()!=ZNet.GetUID()){Claim(z);if(z.GetOwner()!=ZNet.GetUID())return;}if(z.GetZDOID("rb_serpent_driver")!=ZDOID.None||z.GetZDOID("rb_serpent_passenger")!=ZDOID.None)return;
// Progress is measured relative to the berth section, clamped into it, advanced, and then turned
// back into a route distance.
double start=state.Route.BerthStart,span=state.Route.BerthEnd-start,advance=Advance(Math.Max(0,Math.Min(span,state.RouteProgress-start)),span,state.Reverse,elapsed),progress=start+advance;
// The heading comes from the point one unit further in the travel direction, flattened to the
// horizontal plane.
Vector3 desired=At(state.Route.Points,track.Distances,progress),target=At(state.Route.Points,track.Distances,Math.Max(0,Math.Min(state.Route.Length,progress+(state.Reverse?-1:1))))-desired;if(target.sqrMagnitude>.001f)z.SetRotation(Quaternion.LookRotation(new Vector3(target.x,0,target.z)));state.RouteProgress=progress;state.Position=desired;state.LastTravelAt=SerpentNetwork.Now;z.SetPosition(desired);if(Arrived(progress-start,span,state.Reverse))SerpentFreight.Arrive(state,state.Reverse?0:1);Save(z,state,track);}
/// <summary>
/// Reverse travel heads for depot A and forward travel for B. Resetting BlockedAt and LastMoved
/// gives the body a fresh twelve-second window.
/// </summary>
private static void Unblock(ZDO z,SerpentState s,Track track){z.Set(BlockedKey,false);s.Status="Sailing to depot "+(s.Reverse?"A":"B");SerpentRecord.SetStatus(z,s.Status);Save(z,s,track);track.BlockedAt=track.LastMoved=Time.unscaledTime;track.LastPosition=z.GetPosition();}
/// <summary>
/// Ownership is taken only on the server and away from player areas, and the record is sent out at
/// once.
/// </summary>
private static void Claim(ZDO z){if(ZNet.instance&&ZNet.instance.IsServer()&&!SerpentActivity.PlayerArea(z.GetPosition())){z.SetOwner(ZNet.GetUID());ZDOMan.instance.ForceSendZDO(z.m_uid);}}
/// <summary>
/// Nothing runs before NextWork, which throttles work per record. A pending Exchange only schedules
/// work, at most every 0.5 s. Otherwise the depot structure, its linked chests and any pending
/// chest are gathered as the activity's records.
/// </summary>
private void Depot(ZDO z,Track track){SerpentState s=track.State;if((s.Route==null&&!s.Pending)||s.Phase==SerpentState.FreightStep.Idle||Time.unscaledTime<track.NextWork)return;if(s.Pending&&s.Phase==SerpentState.FreightStep.Exchange){if(z.GetOwner()!=ZNet.GetUID()&&!SerpentActivity.PlayerArea(z.GetPosition()))Claim(z);track.NextWork=Time.unscaledTime+.5f;SerpentNetwork.Instance?.ScheduleWork(z);return;}SerpentRoute.Depot depot=s.Route==null?null:s.Depot==0?s.Route.A:s.Route.B;activityRecords.Clear();if(depot!=null){ZDO structure=SerpentDepot.Resolve(depot.Structure);if(structure!=null)activityRecords.Add(structure);foreach(FarmStorageState.Link link in depot.Sources.Concat(depot.Destinations)){ZDO chest=FarmStorage.Find(link.Position,2,"fenvelor.storage.identity.v1",link.Chest,link.Prefab);if(chest!=null)activityRecords.Add(chest);}}if(s.PendingChest!=null){ZDO chest=FarmStorage.Find(s.PendingChest.Position,2,"fenvelor.storage.identity.v1",s.PendingChest.Chest,s.PendingChest.Prefab);if(chest!=null)activityRecords.Add(chest);}Vector3 anchor=depot==null?s.PendingChest?.Position??z.GetPosition():depot.Anchor;
if(!SerpentActivity.Instance||!SerpentActivity.Instance.Acquire(s.Identity,z.m_uid,anchor,activityRecords,s.Pending))return;track.NextWork=Time.unscaledTime+.5f;
// After work is scheduled, the state is read again, and the activity stays held while it is
// pending or busy. A due retry during loading or unloading also keeps it held. Otherwise the
// activity is settled and the next check is staggered by the identity hash; for example, a
// remainder of -7 gives 2.7 s.
if(z.GetOwner()!=ZNet.GetUID()&&!SerpentActivity.PlayerArea(z.GetPosition()))Claim(z);SerpentActivity.Instance.Acquire(s.Identity,z.m_uid,anchor,activityRecords,true);SerpentNetwork.Instance?.ScheduleWork(z);SerpentState current=SerpentRecord.Read(z);bool busy=current==null||current.Pending||SerpentNetwork.IsBusy(z.m_uid);SerpentActivity.Instance.Acquire(s.Identity,z.m_uid,anchor,activityRecords,busy);if(busy)return;if(current.RetryAt<=SerpentNetwork.Now&&(current.Phase==SerpentState.FreightStep.Loading||current.Phase==SerpentState.FreightStep.Unloading))return;SerpentActivity.Instance.Settle(s.Identity);track.NextWork=Time.unscaledTime+2f+Math.Abs(s.Identity.GetHashCode()%10)*.1f;}
/// <summary>
/// Caching the array just written lets the next Read skip reparsing unless the record changes
/// again.
/// </summary>
private static void Save(ZDO z,SerpentState s,Track track){SerpentRecord.Save(z,s);track.Image=z.GetByteArray("fenvelor.serpent.state.v1");track.State=s;}
/// <summary>
/// Only the owner steers. The method returns false to leave the AI alone and true when it has
/// driven or stopped the AI itself. A blocked route is also retried here once 60 s have passed.
/// </summary>
internal static bool Physical(SerpentBody body,MonsterAI ai){if(!Instance)return false;if(!body.View.IsOwner())return false;ZDO z=body.View.GetZDO();Track track=Instance.Read(z);SerpentState s=track.State;if(s==null||s.TravelMode!=SerpentState.Mode.Cargo)return false;if(s.Phase==SerpentState.FreightStep.Sailing&&!s.Dead&&!s.Pending&&z.GetBool(BlockedKey,false)&&Time.unscaledTime-track.BlockedAt>=RetrySeconds)Unblock(z,s,track);
if(s.Dead||s.Pending||FarmWorkerInventory.IsOpen(z,SerpentNetwork.Now)||(s.Phase==SerpentState.FreightStep.Sailing&&(SerpentNetwork.IsBusy(z.m_uid)||z.GetBool(BlockedKey,false)))){ai.StopMoving();return true;}if(s.Phase!=SerpentState.FreightStep.Sailing||s.Route==null)return false;ai.m_targetCreature=null;ai.m_targetStatic=null;body.Character.m_swimSpeed=CruiseSpeed;
// The body is projected onto the route near its last progress, and the goal sits 2 units further
// on.
Vector3 position=body.transform.position;double start=s.Route.BerthStart,end=s.Route.BerthEnd,destination=s.Reverse?start:end,progress=Math.Max(start,Math.Min(end,Project(s.Route.Points,track.Distances,position,Math.Max(start,Math.Min(end,s.RouteProgress)),s.Reverse))),goalProgress=s.Reverse?progress-2:progress+2;
// Arrival needs the body within 6 units of the dock and within 5 units of it along the route.
Vector3 dock=At(s.Route.Points,track.Distances,destination);if(SerpentRoute.Distance(position,dock)<=6&&Math.Abs(progress-destination)<=5){SerpentFreight.Arrive(s,s.Reverse?0:1);s.Position=position;Save(z,s,track);ai.StopMoving();return true;}
// A gap of more than 1 s since the last drive restarts the stuck timer, and so does moving more
// than 1 unit. Twelve seconds without either marks the route blocked.
Vector3 vector=At(s.Route.Points,track.Distances,Math.Max(start,Math.Min(end,goalProgress)))-position;vector.y=0;if(body.WaterMovement(vector)||body.ShoreUnloaded)ai.MoveTowards(vector,false);else ai.StopMoving();body.Unstick(vector);if(Time.unscaledTime-track.LastDrive>1f){track.LastPosition=position;track.LastMoved=Time.unscaledTime;}track.LastDrive=Time.unscaledTime;if(SerpentRoute.Distance(position,track.LastPosition)>1){track.LastPosition=position;track.LastMoved=Time.unscaledTime;}if(Time.unscaledTime-track.LastMoved>12f){z.Set(BlockedKey,true);track.BlockedAt=Time.unscaledTime;s.Status="Route blocked here; retrying every minute. Clear the water ahead or recover the cargo.";SerpentRecord.SetStatus(z,s.Status);Save(z,s,track);ai.StopMoving();return true;}
// Progress is written to the record at most every 0.5 s.
s.RouteProgress=progress;s.Position=position;if(Time.unscaledTime>=track.NextSave){track.NextSave=Time.unscaledTime+.5f;s.LastTravelAt=SerpentNetwork.Now;Save(z,s,track);}return true;}
/// <summary>
/// A binary search finds the first point no more than 12 units behind previous, and segments are
/// scanned until one starts more than 12 units ahead. Each candidate projects the point onto a
/// horizontal segment and must lie within 1 unit behind and 12 units ahead, mirrored when
/// reversing. The nearest candidate wins, and the result never moves against the travel direction.
/// </summary>
internal static double Project(IList<Vector3> path,double[] lengths,Vector3 point,double previous,bool reverse){double distance=double.MaxValue,progress=previous;int low=1,high=lengths.Length-1;while(low<high){int index=(low+high)/2;if(lengths[index]<previous-12)low=index+1;else high=index;}for(int i=low;i<path.Count;i++){if(lengths[i-1]>previous+12)break;Vector3 a=path[i-1],segment=path[i]-a;segment.y=0;Vector3 relative=point-a;relative.y=0;double amount=segment.sqrMagnitude<.00001?0:Mathf.Clamp01(Vector3.Dot(relative,segment)/segment.sqrMagnitude),candidate=lengths[i-1]+(lengths[i]-lengths[i-1])*amount;if(reverse?candidate>previous+1||candidate<previous-12:candidate<previous-1||candidate>previous+12)continue;double measured=SerpentRoute.Distance(point,a+segment*(float)amount);if(measured<distance){distance=measured;progress=candidate;}}return reverse?Math.Min(previous,progress):Math.Max(previous,progress);}
}}
