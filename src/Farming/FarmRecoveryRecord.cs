/*
 * Defines a persistent, invisible network object that stores one worker's harvest state in its
 * ZDO, plus helpers that read and save that state and locate the record, its farm post and its
 * worker. Registration strips a cloned pole down to its ZNetView, registers the harvest allowance,
 * then sets Ready. Records, posts and workers are found by position and stored GUID, so callers
 * reach them through an anchor and identity rather than a ZDOID.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Farming;

internal sealed class FarmRecoveryRecord : MonoBehaviour
{
 /// <summary>
 /// Key holds the serialized FarmHarvestState, and IdentityKey holds the worker GUID that Find
 /// matches.
 /// </summary>
 internal const string PrefabName="Fenvelor_RecoveryRecord",Key="fenvelor.harvest.record.v1",IdentityKey="fenvelor.harvest.worker.v1";
 internal static readonly List<FarmRecoveryRecord> Loaded=new();
 /// <summary>
 /// True only after registration succeeds; a failure sets it back to false.
 /// </summary>
 internal static bool Ready { get; private set; }
 internal ZNetView View { get; private set; }
 private void Awake(){View=GetComponent<ZNetView>();Loaded.Add(this);}private void OnDestroy(){Loaded.Remove(this);}
 internal static void StartRegistration(){PrefabManager.OnVanillaPrefabsAvailable+=Register;}
 internal static void StopRegistration(){PrefabManager.OnVanillaPrefabsAvailable-=Register;}
 private static void Register()
 { StopRegistration();try
  { var root=PrefabManager.Instance.CreateClonedPrefab(PrefabName,"wood_pole");
    while(root.transform.childCount>0)UnityEngine.Object.DestroyImmediate(root.transform.GetChild(0).gameObject);
    // Removes every component except Transform and ZNetView, so the record has no visuals or
    // colliders.
    foreach(var component in root.GetComponents<Component>())if(component is not Transform and not ZNetView)UnityEngine.Object.DestroyImmediate(component);
    root.GetComponent<ZNetView>().m_persistent=true;root.AddComponent<FarmRecoveryRecord>();
    var custom=new Jotunn.Entities.CustomPrefab(root,false);if(!custom.IsValid())throw new InvalidOperationException("Recovery prefab invalid");
    PrefabManager.Instance.AddPrefab(custom);FarmHarvestAllowance.Register();Ready=true;
    Jotunn.Logger.LogInfo("Fenvelor Phase 4 registered: harvest recovery record and complete cargo loop.");
  }catch(Exception e){Ready=false;Jotunn.Logger.LogError("Fenvelor recovery registration failed: "+e);}
 }
 internal static FarmHarvestState Read(ZDO record){using var sample=new Diagnostics.RuntimePerformance.PartSample(Diagnostics.RuntimePerformance.Part.RecordRead);return record!=null&&FarmHarvestState.TryReadRecord(record.GetByteArray(Key,null),out var state)?state:null;}
 /// <summary>
 /// Only the owning peer may save, and the revision must be below long.MaxValue so the increment
 /// cannot overflow. The revision rises by one before each serialization.
 /// </summary>
 internal static void Save(ZDO record,FarmHarvestState state){if(record==null||record.GetOwner()!=ZNet.GetUID()||state.Revision==long.MaxValue)throw new InvalidOperationException("Recovery record authority/revision changed");state.Revision++;record.Set(Key,state.Serialize());}
 /// <summary>
 /// Looks within 2 units of the anchor for a record of this prefab whose stored worker GUID
 /// matches.
 /// </summary>
 internal static ZDO Find(Vector3 anchor,Guid worker)=>FarmStorage.Find(anchor,2f,IdentityKey,worker,PrefabName.GetStableHashCode());
 /// <summary>
 /// Uses the spirit's token as the worker GUID and its stored anchor as the position. Returns null
 /// for a missing or invalid spirit or an unreadable token.
 /// </summary>
 internal static ZDO Find(FarmSpirit spirit)=>spirit&&spirit.View&&spirit.View.IsValid()&&FarmStorage.Identity(spirit.View.GetZDO(),"fenvelor.spirit.token",out Guid token)?Find(spirit.View.GetZDO().GetVec3("fenvelor.spirit.anchor",new Vector3(float.NaN,0,0)),token):null;
 internal static ZDO Post(FarmHarvestState state)=>WorkerContext.Find(state.Anchor,2f,FarmPost.IdentityKey,state.Farm,true);
 internal static ZDO Worker(FarmHarvestState state)
 {
  ZDO post=Post(state);
  // Tree records get their worker from PlantTwins, and other records follow the post's Target
  // connection.
  ZDO assigned=post==null?null:global::Fenvelor.Planting.PlantTwins.IsTree(state)?global::Fenvelor.Planting.PlantTwins.Worker(post,true):ZDOMan.instance?.GetZDO(post.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));
  // The assigned worker is used only if it matches the post and carries this record's token.
  // Otherwise a wider 40-unit search by token runs.
  if(WorkerContext.Matches(post,assigned)&&assigned.GetString("fenvelor.spirit.token","")==state.Worker.ToString("N"))return assigned;
  return WorkerContext.Find(state.Anchor,40f,"fenvelor.spirit.token",state.Worker,false);
 }
 /// <summary>
 /// Returns null when the ZDO is null, no scene exists, or the object is not loaded locally.
 /// </summary>
 internal static T Instance<T>(ZDO zdo)where T:Component{GameObject instance=zdo==null||!ZNetScene.instance?null:ZNetScene.instance.FindInstance(zdo.m_uid);return instance?instance.GetComponent<T>():null;}
}
