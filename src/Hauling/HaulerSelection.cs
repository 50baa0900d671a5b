/*
 * Runs a world mode where the player clicks chests to fill one side of a hauler's route. Begin
 * cancels the other selection modes, equips the command wand and creates the one active
 * HaulerSelection with a batch holding the worker, route index and side. Target checks a clicked
 * object and stores it as the batch's pending chest. Each frame AssignNext sends that chest as a
 * Link command, Feedback reacts to the reply, and once the stored state shows the chest on the
 * route the mode returns to the panel. Every second it also redraws a 30 m boundary and outlines
 * the chests the player may pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using Fenvelor.General;
using Fenvelor.Mining;
using Fenvelor.Serpents;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Hauling;

/// <summary>
/// Holds one route edit: which worker, which route (a negative index means a new route), which
/// side, and at most one chest waiting to be saved.
/// </summary>
internal sealed class HaulerSelectionBatch
{
 /// <summary>
 /// Id is the chest's network id, and Identity is its stored storage identity, which can be empty.
 /// </summary>
 internal sealed class Chest{internal ZDOID Id;internal Guid Identity;internal bool From;internal int Index;}
 internal readonly Guid Worker;internal readonly int Index;internal readonly bool From;internal Chest Pending;
 internal HaulerSelectionBatch(Guid worker,int index,bool from){Worker=worker;Index=index;From=from;}
 internal int Count(HaulerState state) => state.Routes.Count;
 /// <summary>
 /// A link matches by its hint id, or by chest identity when the chest has one, so a chest whose
 /// network id changed can still match on identity.
 /// </summary>
 private static bool Matches(FarmStorageState.Link l,Chest c) =>l!=null&&(l.Hint==c.Id||c.Identity!=Guid.Empty&&l.Chest==c.Identity);
 /// <summary>
 /// For a new route, success means some route has a matching From and no To yet. For an existing
 /// route, the side being picked at that index must match.
 /// </summary>
 internal bool Assigned(HaulerState state,Chest chest)=>chest.Index<0?state.Routes.FindLastIndex(r=>r.To==null&&Matches(r.From,chest))>=0:chest.Index<state.Routes.Count&&Matches(chest.From?state.Routes[chest.Index].From:state.Routes[chest.Index].To,chest);
 /// <summary>
 /// Returns null when the chest is accepted, otherwise a message for the player.
 /// </summary>
 internal string Add(HaulerState state,ZDOID id,Guid identity)
 {
  if(state==null||!state.Living||state.Worker!=Worker)return "This Haulwright isn't available. Open it again.";
  // Only one chest can wait at a time, so a second click is refused until Feedback clears Pending.
  if(Pending!=null)return Pending.Id==id?"That chest is already selected.":"The last chest is still being saved.";
  if(Index<0&&state.Routes.Count>=6)return "There are already "+6+" routes.";
  if(Index>=state.Routes.Count&&Index>=0)return "That route is gone. Open the Haulwright again.";
  HaulerState.Route route=Index>=0?state.Routes[Index]:null;
  if(identity!=Guid.Empty)
  {
   // The picked chest fills the chosen side, and the other side comes from the existing route, or
   // Guid.Empty for a new one. This lets RouteError judge the pair before anything is sent.
   string failure=state.RouteError(From?identity:route?.From?.Chest??Guid.Empty,From?route?.To?.Chest??Guid.Empty:identity,Index);
   if(failure!=null)return failure;
  }
  Pending=new Chest{Id=id,Identity=identity,From=From,Index=Index};return null;
 }
 internal bool Contains(ZDOID id) =>Pending!=null&&Pending.Id==id;
}

internal sealed class HaulerSelection : MonoBehaviour
{
 internal static bool Active=>(bool)active;
 internal static HaulerSpirit SelectedSpirit=>active?active.worker:null;
 /// <summary>
 /// until is the 120 s timeout, next is the time of the next highlight scan, nextAssignment paces
 /// sending, and sentAt starts the 12 s reply timeout.
 /// </summary>
 private static HaulerSelection active;private HaulerSpirit worker;private HaulerState state;private readonly List<Renderer>? renderers=new List<Renderer>();private ZDOID record;private int index;private float until,next,nextAssignment,sentAt;private HaulerSelectionBatch batch;private HaulerNetwork.Command submitting;private Material mask,outline,lineMaterial;private Camera camera;private CommandBuffer buffer;private BoundaryRing ring;
 internal static void Begin(HaulerSpirit worker,HaulerState state,int index,bool from=true)
 {
  // Ends every other selection mode first, so only one chest picker is live at a time.
  SerpentSelection.Cancel();SerpentMap.ClearSelection();GeneralSelection.Cancel();MiningSelection.Cancel();Cancel();FarmCommandWand.Clear();Player player=Player.m_localPlayer;ItemDrop.ItemData wand=player?player.GetInventory().GetAllItems().FirstOrDefault(FarmCommandWand.IsWand):null;
  if(wand==null){HaulerNetwork.Say("You need a command wand in your inventory to set routes.");return;}
  player.EquipItem(wand);WandBuildMode.Exit();ZDO record=HaulerRecord.For(worker);if(record==null)return;
  // The timeout uses unscaled time, so a paused or slowed game doesn't stretch it.
  GameObject root=new GameObject("Fenvelor hauler chest selection");active=root.AddComponent<HaulerSelection>();active.worker=worker;active.state=state;active.record=record.m_uid;active.index=index;active.until=Time.unscaledTime+120f;active.batch=new HaulerSelectionBatch(state.Worker, index, from);
  active.mask=new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader"));active.outline=new Material(FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader"));active.outline.SetColor("_Color",new Color(1f,.18f,.12f,.9f));
  active.lineMaterial=new Material(Shader.Find("Sprites/Default"));active.ring=new BoundaryRing(root.transform,active.lineMaterial,"Hauler 30m boundary",new Color(1f,.15f,.12f,.9f));active.ring.Draw(state.Anchor,30f,true);
  // Draws two vertical circles of radius 30 around the anchor, one in the XY plane and one in the
  // YZ plane. Each has 128 points spaced 2π/128 apart, so with the flat ring they outline a
  // sphere.
  for(int pole=0;pole<2;pole++){LineRenderer? line=BoundaryRing.Line(root.transform,active.lineMaterial,"Hauler sphere cue",new Color(1f,.2f,.13f,.2f),true);line.widthMultiplier=.07f;line.positionCount=128;for(int point=0;point<128;point++){float angle=point*Mathf.PI*2/128;line.SetPosition(point,state.Anchor+new Vector3(pole==0?Mathf.Cos(angle)*30f:0,Mathf.Sin(angle)*30f,pole==1?Mathf.Cos(angle)*30f:0));}}
  active.Prompt();
 }
 internal static bool Chest(Container chest)=>Target(chest?chest.gameObject:null);
 /// <summary>
 /// The &amp;&amp; binds before the ||, so an eligible chest needs access, while a fuel target
 /// counts only on the destination side.
 /// </summary>
 private static bool Eligible(bool from,GameObject root,Container chest,long player)=>FarmStorage.Eligible(chest)&&chest.CheckAccess(player)||!from&&HaulerFuel.Eligible(root);
 internal static bool Target(GameObject target)
 {
  if(!active)return false;GameObject? root=GeneralStations.Root(target);Container? chest=root?root.GetComponent<Container>():null;bool from=active.batch.From;
  if(!root||!Eligible(from,root,chest,Player.m_localPlayer?Player.m_localPlayer.GetPlayerID():0)||!HaulerRange.Contains(active.state,root.transform.position)){HaulerNetwork.Say(from?"Pick a chest you built, inside the hauling area, to take items from.":"Pick a chest, a fuel station (such as a smelter) or an Orebringer shrine (for Runes of Renewal) inside the hauling area to deliver to.");return true;}
  ZDO? zdo=root.GetComponent<ZNetView>().GetZDO();if(zdo==null)return true;
  // Reads the state fresh from the record, not the cached copy. After a chest is accepted, the
  // timeout restarts and next=0 forces a rescan, which drops the picked chest's outline at once.
  HaulerState? latest=HaulerRecord.Read(ZDOMan.instance.GetZDO(active.record));Guid identity;FarmStorage.Identity(zdo,"fenvelor.storage.identity.v1",out identity);string error=active.batch.Add(latest,zdo.m_uid,identity);if(error!=null){HaulerNetwork.Say(error);return true;}active.state=latest;active.until=Time.unscaledTime+120f;active.next=0;active.Prompt();return true;
 }
 /// <summary>
 /// A new route is numbered count+1, capped at 6, so with 2 routes stored the prompt says "route
 /// 3".
 /// </summary>
 private void Prompt(){HaulerNetwork.Say("Haulwright "+(state.Slot+1)+", route "+(batch.Index>=0?batch.Index+1:Math.Min(batch.Count(state)+1,6))+": "+(batch.From?"left-click the chest to take items from":"left-click the chest, fuel station or Orebringer shrine to deliver to")+(batch.Pending!=null?" (saving)":"")+". Press Escape to go back.");}
 private void Back(){HaulerSpirit reopen=worker;Cancel();HaulerPanel.Reopen(reopen);}
 /// <summary>
 /// Only replies to the current request count. A reply of [1] means keep waiting. A reply of [2]
 /// clears the request but keeps Pending, so AssignNext sends it again after 0.4 s. Any other reply
 /// drops Pending and allows a new pick after 0.2 s.
 /// </summary>
 internal static void Feedback(HaulerNetwork.Command c){if(!active||active.submitting==null||active.submitting.Request!=c.Request)return;if(c.Data.Length==1&&c.Data[0]==1)return;if(c.Data.Length==1&&c.Data[0]==2){active.submitting=null;active.nextAssignment=Time.unscaledTime+.4f;return;}active.batch.Pending=null;active.submitting=null;active.nextAssignment=Time.unscaledTime+.2f;}
 private bool AssignNext()
 {
  // Checks run at most every 0.15 s, and returning true keeps the frame going.
  if(Time.unscaledTime<nextAssignment)return true;
  nextAssignment=Time.unscaledTime+.15f;HaulerState? latest=HaulerRecord.Read(ZDOMan.instance?.GetZDO(record));
  // A dead, missing or replaced worker ends the mode outright instead of going back to the panel.
  if(latest==null||!latest.Living||latest.Worker!=batch.Worker){Cancel();return false;}
  // The saved state already shows the pending chest on the route, so the edit is done.
  state=latest;if(batch.Pending!=null&&batch.Assigned(state,batch.Pending)){Back();return false;}
  if(batch.Index<0&&batch.Pending==null&&batch.Count(state)>=6){HaulerNetwork.Say(state.SetupComplete?"All "+6+" routes are set.":"There are already "+6+" routes.");Back();return false;}
  if(submitting!=null){if(Time.unscaledTime-sentAt>=12f){HaulerNetwork.Say("No reply about the last chest. Check the routes in the window.");Back();return false;}return true;}if(batch.Pending==null)return true;
  // Carries the settings revision the player last saw, along with the route index and side.
  submitting=new HaulerNetwork.Command{Action=HaulerNetwork.Action.Link,Subject=record,Target=batch.Pending.Id,WorkerToken=batch.Worker,SettingsRevision=state.SettingsRevision,Source=batch.Pending.From,Index=batch.Pending.Index};sentAt=Time.unscaledTime;if(!HaulerNetwork.Instance||!HaulerNetwork.Instance.Request(submitting)){HaulerNetwork.Say("No connection. Open the Haulwright again to keep setting routes.");Cancel();return false;}
  return true;
 }
 private void LateUpdate()
 {
  // Unequipping the wand, dying or passing the timeout all end the mode.
  Player player=Player.m_localPlayer;if(!player||player.IsDead()||!FarmCommandWand.IsWand(player.GetRightItem())||Time.unscaledTime>until){Cancel();return;}
  if(!worker){HaulerNetwork.Say("The Haulwright is too far away or gone. Go back to it to keep setting routes.");Cancel();return;}if(Input.GetKeyDown(KeyCode.Escape)){Back();return;}if(!AssignNext())return;
  // When the active camera changes, the old buffer is removed and a new one is attached to the new
  // camera.
  Camera? wanted=GameCamera.instance?GameCamera.instance.m_camera:Camera.main;if(camera!=wanted){Detach();camera=wanted;if(camera){buffer=new CommandBuffer{name="Hauler chest silhouettes"};camera.AddCommandBuffer(CameraEvent.AfterEverything,buffer);}}
  if(Time.unscaledTime>=next)
  {
   // Scans objects within 40 m of the player, at most 256 renderers. It skips the pending chest
   // and anything outside the hauling range, and needs access both at the object and at the
   // anchor. On an existing route, the chest already on the other side isn't outlined.
   next=Time.unscaledTime+1;ring.Draw(state.Anchor,30,true);renderers.Clear();bool from=batch.From;if(FarmCensus.Collect(player.transform.position,40,out List<ZDO> found)==FarmCensus.Code.Ok)foreach(ZDO? zdo in found)if(renderers.Count<256&&zdo!=null&&!batch.Contains(zdo.m_uid)&&HaulerRange.Contains(state,zdo.GetPosition())){ZNetView? view=FarmRecoveryRecord.Instance<ZNetView>(zdo);if(view){Container? chest=view.GetComponent<Container>();if(Eligible(from,view.gameObject,chest,player.GetPlayerID())&&FarmSettingsNetwork.HasAccess(view.transform.position,player.GetPlayerID())&&FarmSettingsNetwork.HasAccess(state.Anchor,player.GetPlayerID())){FarmStorageState.Link? current=batch.Index>=0&&batch.Index<state.Routes.Count?(from?state.Routes[batch.Index].To:state.Routes[batch.Index].From):null;Guid chestIdentity;if(current==null||!FarmStorage.Identity(zdo,"fenvelor.storage.identity.v1",out chestIdentity)||chestIdentity!=current.Chest)renderers.AddRange(view.GetComponentsInChildren<MeshRenderer>());}}}
  }
  // Drawing through the buffer happens only while a camera is attached.
  ring.Resize(state.Anchor,30);if(buffer!=null)FarmStorageHighlight.Draw(buffer,renderers,mask,outline);
 }private void Detach(){if(camera&&buffer!=null)camera.RemoveCommandBuffer(CameraEvent.AfterEverything,buffer);buffer?.Release();buffer=null;camera=null;}
 /// <summary>
 /// Clearing active before Destroy lets a new Begin start at once. OnDestroy removes the command
 /// buffer from the camera and frees the materials this object created.
 /// </summary>
 internal static void Cancel(){if(active){HaulerSelection value=active;active=null;Destroy(value.gameObject);}}private void OnDestroy(){Detach();if(mask)Destroy(mask);if(outline)Destroy(outline);if(lineMaterial)Destroy(lineMaterial);if(active==this)active=null;}
}
