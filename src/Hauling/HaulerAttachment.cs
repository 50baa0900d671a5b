/*
 * Ties three kinds of buildable attachment piece to the nearest Haulwright post and turns each
 * bound attachment into a flag on that post's ZDO, which the capacity and speed helpers read. A
 * placement prefix rejects a build with no post in reach or a second one of the same kind. Once
 * placed, each owned attachment binds itself by storing a fresh identity, the post's identity and
 * the post's position. RefreshPost, run for the post's owner, picks one bound attachment per kind
 * and rejects the extras. It clears a flag only when the chosen attachment is known to be
 * destroyed, seen locally through the ZDO-destroyed hook or through a marker ZDO the server
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Hauling;
sealed class HaulerAttachment:MonoBehaviour,Hoverable{
internal const string BindingKey="fenvelor.hauler.attachment.post.v1",IdentityKey="fenvelor.hauler.attachment.identity.v1",AnchorKey="fenvelor.hauler.attachment.anchor.v1";
/// <summary>
/// The three arrays are indexed by Kind, so index 0 is cargo, 1 is speed and 2 is worker capacity,
/// matching the kind numbers the static helpers pass to Active.
/// </summary>
internal static readonly string[]Prefabs={"Fenvelor_HaulerCargoRune","Fenvelor_HaulerWindChime","Fenvelor_HaulerCompanionRune"},Names={"Haulwright strongbox","Haulwright chime","Haulwright hall"},Benefits={"Cargo capacity increases from 5 to 10 slots","Work and return travel is 25% faster","Room for six Haulwrights instead of three"};
internal static readonly List<HaulerAttachment> Loaded=new();static readonly HashSet<string> Destroyed=new();
internal static string EffectKey(int kind)=>kind==2?"fenvelor.hauler.companion.active":"fenvelor.hauler.attachment.active."+kind;
internal static int CargoSlots(HaulerState state)=>Active(HaulerRecord.Post(state),0)?10:5;
internal static int WorkerSlots(ZDO post)=>Active(post,2)?6:3;
/// <summary>
/// Going from 8 to 10 is the 25% speed gain the chime's hover text promises.
/// </summary>
internal static float Speed(ZDO post)=>Active(post,1)?10:8;
/// <summary>
/// Living workers are ranked by summon time, with slot as the tie-break, and anyone past the
/// capacity is retiring; if the hall's flag drops and five are alive, the two summoned last retire.
/// </summary>
internal static bool Retiring(ZDO post,HaulerState worker)=>HaulerRecord.Slots(post).Select(HaulerRecord.Read).Where(s=>s!=null&&s.Living).ToArray().OrderBy(s=>s.SummonedAt).ThenBy(s=>s.Slot).Skip(WorkerSlots(post)).Any(s=>s.Worker==worker.Worker);
static HarmonyLib.Harmony patches;ZNetView view;[SerializeField]internal int Kind;static ZDOMan world;
internal static bool Active(ZDO post,int kind)=>post!=null&&post.GetBool(EffectKey(kind));
void Awake(){view=GetComponent<ZNetView>();Loaded.Add(this);}
/// <summary>
/// Bind first runs after 0.2 s and then every 2 s, so a piece that is not yet owned or valid binds
/// on a later pass.
/// </summary>
void Start(){ObserveWorld();InvokeRepeating(nameof(Bind),.2f,2f);}
void Bind(){if(!view||!view.IsValid()||!view.IsOwner()||view.m_ghost)return;
	if(view.GetZDO().GetString(BindingKey,null)!=null){
		// An attachment that is already bound looks up its post by the stored anchor and post
		// identity, not by distance, so it stays linked even if a nearer post appears later.
		ZDO post=FarmStorage.Find(view.GetZDO().GetVec3(AnchorKey,transform.position),2,"fenvelor.hauler.post.v1",Guid.TryParse(view.GetZDO().GetString(BindingKey,""),out Guid saved)?saved:Guid.Empty,"Fenvelor_HaulerPost".GetStableHashCode());
		// This rejects only when the post has chosen a different attachment of this kind and a
		// census of the post's surroundings confirms the chosen one still exists.
		if(post!=null&&post.GetString("fenvelor.hauler.attachment.id."+Kind,"") is {Length:>0} chosen&&chosen!=view.GetZDO().GetString(IdentityKey,"")){
			var neighbours=new List<ZDO>();
			if(FarmCensus.CollectPrefab(post.GetPosition(),5,Prefabs[Kind].GetStableHashCode(),neighbours)==FarmCensus.State.Ready&&neighbours.Any(z=>z!=null&&z.IsValid()&&z.GetString(IdentityKey,"")==chosen))Reject();
		}return;}
	// Only player-built pieces bind; a piece with no creator and no binding is left alone.
	Piece piece=GetComponent<Piece>();if(!piece||piece.GetCreator()==0)return;HaulerPost nearest=Nearest(transform.position);
	if(nearest==null||Duplicate(nearest,Kind,view.GetZDO().m_uid)){Reject();return;}
	// The anchor is the post's position, so the later lookup and the destruction marker both sit
	// at the post rather than at the attachment.
	ZDO zdo=view.GetZDO(),shrine=nearest.GetComponent<ZNetView>().GetZDO();zdo.Set(IdentityKey,Guid.NewGuid().ToString("N"));
	zdo.Set(BindingKey,shrine.GetString("fenvelor.hauler.post.v1",""));zdo.Set(AnchorKey,nearest.transform.position);
}
void OnDestroy()=>Loaded.Remove(this);
internal HaulerPost BoundPost(){
	if(!view||!view.IsValid()||view.m_ghost)return null;string binding=view.GetZDO().GetString(BindingKey,"");
	return binding.Length==0?null:HaulerPost.Loaded.FirstOrDefault(p=>p&&p.GetComponent<ZNetView>()&&p.GetComponent<ZNetView>().IsValid()&&p.GetComponent<ZNetView>().GetZDO().GetString("fenvelor.hauler.post.v1","")==binding);
}
internal static Transform[] VisualTargets(HaulerPost post,HaulerAttachment ghost){
	List<Transform> result=Loaded.Where(a=>a&&a.isActiveAndEnabled&&a.BoundPost()==post).Select(a=>a.transform).ToList();
	if(ghost&&ghost.gameObject.activeInHierarchy&&Nearest(ghost.transform.position)==post)result.Add(ghost.transform);
	// At most four transforms are returned, with bound attachments ahead of the placement ghost.
	return result.Distinct().Take(4).ToArray();
}
void Reject(){WearNTear wear=GetComponent<WearNTear>();if(wear)wear.Destroy();}
internal static HaulerPost Nearest(Vector3 position){
	// Range is compared with squared distance, so 25 means a 5 m reach; a post at exactly 5 m
	// still qualifies.
	HaulerPost best=null;float range=25;Guid bestId=Guid.Empty;
	foreach(HaulerPost post in HaulerPost.Loaded.Where(p=>p))
	{ZNetView net=post.GetComponent<ZNetView>();if(!net||!net.IsValid()||net.m_ghost||!FarmStorage.Identity(net.GetZDO(),"fenvelor.hauler.post.v1",out Guid id))continue;float distance=(post.transform.position-position).sqrMagnitude;
	// Equal distances go to the post with the smaller identity Guid, so every client picks the
	// same post.
	if(distance>range||(distance==range&&best&&id.CompareTo(bestId)>=0))continue;range=distance;best=post;bestId=id;}
	return best;}
internal static bool Duplicate(HaulerPost post,int kind,ZDOID except){
	ZDO zdo=post.GetComponent<ZNetView>().GetZDO();string identity=zdo.GetString("fenvelor.hauler.post.v1","");var nearby=new List<ZDO>();
	// An incomplete census counts as a duplicate, so placement and binding fail rather than risk a
	// second attachment.
	if(FarmCensus.CollectPrefab(post.transform.position,5,Prefabs[kind].GetStableHashCode(),nearby)!=FarmCensus.State.Ready)return true;
	return nearby.Any(z=>z!=null&&z.IsValid()&&z.m_uid!=except&&z.GetString(BindingKey,"")==identity);
}
internal static void RefreshPost(ZDO post){
	// Only the owner of a real, identified post ZDO writes its attachment state.
	if(post==null||post.GetOwner()!=ZNet.GetUID()||post.GetPrefab()!="Fenvelor_HaulerPost".GetStableHashCode())return;string identity=post.GetString("fenvelor.hauler.post.v1","");if(identity.Length==0)return;
	for(int kind=0;kind<Prefabs.Length;kind++){
		var nearby=new List<ZDO>();
		if(FarmCensus.CollectPrefab(post.GetPosition(),5,Prefabs[kind].GetStableHashCode(),nearby)!=FarmCensus.State.Ready)continue;
		// Sorting by identity with ordinal comparison gives every owner the same fallback choice.
		ZDO[] matches=nearby.Where(z=>z!=null&&z.IsValid()&&z.GetString(BindingKey,"")==identity).OrderBy(z=>z.GetString(IdentityKey,""),StringComparer.Ordinal).ToArray();string saved=post.GetString("fenvelor.hauler.attachment.id."+kind,"");
		// The previously chosen attachment is kept if still present, otherwise the lowest identity
		// wins. With no matches the flag is cleared only when there never was a choice or that
		// choice was seen destroyed, so an attachment that is merely unloaded keeps its bonus.
		if(matches.Length>0){
			ZDO chosen=matches.FirstOrDefault(z=>z.GetString(IdentityKey,"")==saved)??matches[0];post.Set("fenvelor.hauler.attachment.id."+kind,chosen.GetString(IdentityKey,""));post.Set("fenvelor.hauler.attachment.hint."+kind,chosen.m_uid.ToString());post.Set(EffectKey(kind),true);
			// Extras are rejected only where this peer owns them; other owners reject theirs in
			// their own Bind pass.
			foreach(ZDO duplicate in matches.Where(z=>z!=chosen)){HaulerAttachment live=FarmRecoveryRecord.Instance<HaulerAttachment>(duplicate);if(live&&duplicate.GetOwner()==ZNet.GetUID())live.Reject();}
		}else if(saved.Length==0||Destroyed.Contains(saved)||HasTombstone(post,saved))
			post.Set(EffectKey(kind),false);
	}
}
internal static void ObserveWorld(){
	// Hooks the ZDO-destroyed event once per ZDOMan instance, moving the handler and clearing the
	// local set when the instance changes.
	if(world==ZDOMan.instance)return;if(world!=null)world.m_onZDODestroyed-=DestroyedObject;
	world=ZDOMan.instance;Destroyed.Clear();if(world!=null)world.m_onZDODestroyed+=DestroyedObject;
}
static void DestroyedObject(ZDO zdo){
	string identity=zdo.GetString(IdentityKey,"");if(identity.Length==0)return;Destroyed.Add(identity);if(!ZNet.instance||!ZNet.instance.IsServer())return;
	// Only the server writes the persistent marker, so a destruction is recorded once and outlasts
	// the session.
	ZDO tomb=ZDOMan.instance.CreateNewZDO(zdo.GetVec3(AnchorKey,zdo.GetPosition()),"Fenvelor_FarmHarvestAllowance".GetStableHashCode());tomb.SetPrefab("Fenvelor_FarmHarvestAllowance".GetStableHashCode());tomb.Persistent=true;
	tomb.Set("fenvelor.hauler.attachment.destroyed",identity);tomb.Set(BindingKey,zdo.GetString(BindingKey,""));
}
/// <summary>
/// Looks within 2 m of the post for a marker with this attachment's identity and the post's
/// identity.
/// </summary>
static bool HasTombstone(ZDO post,string identity){var candidates=new List<ZDO>();return FarmCensus.CollectPrefab(post.GetPosition(),2,"Fenvelor_FarmHarvestAllowance".GetStableHashCode(),candidates)==FarmCensus.State.Ready&&candidates.Any(r=>r!=null&&r.IsValid()&&r.GetString("fenvelor.hauler.attachment.destroyed","")==identity&&r.GetString(BindingKey,"")==post.GetString("fenvelor.hauler.post.v1",""));}
public string GetHoverName()=>Names[Kind];public float GetHoverOffset()=>0;
/// <summary>
/// Marked unconnected only when no binding has been stored yet.
/// </summary>
public string GetHoverText()=>$"{Names[Kind]}\n{Benefits[Kind]}"+(view&&view.IsValid()&&view.GetZDO().GetString(BindingKey,"").Length>0?"":"\nNot connected — build it within 5 m of a Haulwright shrine");
internal static void StartPatches(){patches=new("com.calnotro.fenvelor.hauler.attachments");patches.Patch(AccessTools.Method(typeof(Player),"TryPlacePiece"),prefix:new HarmonyMethod(typeof(HaulerAttachment),nameof(Place)));}
static bool Place(Player __instance,Piece __0,ref bool __result){
	HaulerAttachment attachment=__0?__0.GetComponent<HaulerAttachment>():null;if(!attachment)return true;GameObject ghost=__instance.m_placementGhost;
	// ZDOID.None excludes nothing, so any existing bound attachment of this kind blocks placement.
	HaulerPost post=ghost?Nearest(ghost.transform.position):null;if(post!=null&&!Duplicate(post,attachment.Kind,ZDOID.None))return true;
	// Returning false skips the game's placement, and __result reports it as failed.
	__result=false;FarmCommandWand.Say(post==null?"Build it within 5 m of a Haulwright shrine":"This shrine already has one of these");return false;
}
/// <summary>
/// Undoes both the Harmony patch and the event hook, leaving a later ObserveWorld call free to
/// rehook.
/// </summary>
internal static void StopPatches(){patches?.UnpatchSelf();patches=null;if(world!=null)world.m_onZDODestroyed-=DestroyedObject;world=null;Destroyed.Clear();}
}
