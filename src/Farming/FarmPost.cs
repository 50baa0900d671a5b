/*
 * Runs the shrine piece that anchors a farm: a component keeps the post's synced settings current,
 * answers hover and use, and reports worker, chest and spirit status, while a registration class
 * and a visual installer put that component on a build piece. The settings refresh runs every two
 * seconds, and on the owning client it also drives roster, attachment, companion and storage
 * upkeep against the post's ZDO. Posts that carry a PlantingPost take their settings and status
 * text from it instead of their own stored payload. Registration waits for vanilla prefabs, clones
 * a pole, installs the shrine model and only then attaches FarmPost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Fenvelor.Planting;

namespace Fenvelor.Farming;

[DisallowMultipleComponent]
internal sealed class FarmPost : MonoBehaviour, Hoverable, Interactable
{ internal const string SettingsKey="fenvelor.settings", IdentityKey="fenvelor.identity.v1";
  /// <summary>
  /// Holds every awake post: Awake adds it and OnDestroy removes it, so the list only holds live
  /// components.
  /// </summary>
  internal static readonly List<FarmPost> Loaded=new();
  /// <summary>
  /// settings is what callers see and is reset to null at the start of every refresh.
  /// decodedSettings and settingsPayload cache the last decoded bytes so an unchanged payload is
  /// not parsed again. The next* fields are unscaled-time deadlines that throttle the text caches
  /// and the owner upkeep.
  /// </summary>
  private ZNetView view; private FarmSettings settings,decodedSettings; private byte[] settingsPayload; private bool reportedState;private string storageText="Storage unavailable";private float nextStorageText,nextStoragePrune,nextAssignmentReset;private string countStatus;private float nextCountStatus;
  internal bool IsOwner=>(bool)view&&view.IsValid()&&!view.m_ghost&&view.IsOwner();
  internal ZDOID Id=>view.GetZDO().m_uid;
  internal bool IsPlanting=>GetComponent<PlantingPost>();
  internal FarmSettings ReadSettings(){RefreshSettings();return settings;}
  /// <summary>
  /// Only the owner of a non-planting post may write. Passing back the same object skips the ZDO
  /// write but still returns true, and the next refresh re-reads whatever bytes the ZDO holds.
  /// </summary>
  internal bool TryWriteSettings(FarmSettings updated){
   if(!IsOwner||IsPlanting)return false;
   if(!ReferenceEquals(settings,updated))view.GetZDO().Set(SettingsKey,updated.Serialize());
   settings=updated;
   return true;
  }
  private void Awake(){view=GetComponent<ZNetView>();Loaded.Add(this);}
  private void Start(){InvokeRepeating(nameof(RefreshSettings),0f,2f);}
  /// <summary>
  /// Recomputes settings from the ZDO on every call; Start repeats it every two seconds and
  /// Interact calls it directly. The order matters: owner upkeep comes first, then the planting
  /// early return, then storage pruning and payload decoding, which only apply to animal posts.
  /// </summary>
  private void RefreshSettings(){
   settings=null;if(!view||!view.IsValid()||view.m_ghost)return;
   ZDO zdo=view.GetZDO();
   // Owner upkeep keeps its own two-second deadline because Interact can call this method between
   // the repeating ticks.
   if(view.IsOwner()&&Time.unscaledTime>=nextAssignmentReset){
    nextAssignmentReset=Time.unscaledTime+2f;FarmRoster.Migrate(zdo);FarmAttachment.ObserveWorld();FarmAttachment.RefreshPost(zdo);FarmCompanions.Ensure(this);WorkerAssignmentReset.AfterDeath(zdo);
   }
   // Planting posts keep no settings payload of their own, but they still receive an identity once
   // their shared settings exist.
   if(IsPlanting){settings=GetComponent<PlantingPost>().SharedSettings();if(settings!=null&&view.IsOwner()&&zdo.GetString(IdentityKey,null)==null)zdo.Set(IdentityKey,Guid.NewGuid().ToString("N"));return;}
   if(view.IsOwner()&&Time.unscaledTime>=nextStoragePrune){nextStoragePrune=Time.unscaledTime+2f;FarmStorageNetwork.Instance?.PruneDestroyedLinks(zdo);}
   // Only the owner fills a missing payload with defaults. Other clients keep settings null until
   // the owner's write arrives.
   byte[] payload=zdo.GetByteArray(SettingsKey,null); if(payload==null&&view.IsOwner()){payload=FarmSettings.Defaults().Serialize();zdo.Set(SettingsKey,payload);}
   // Bytes are decoded only when they differ from the cached copy. The copy is cloned so later
   // comparisons run against a private array. A payload that fails to decode stays on the ZDO as
   // it is and is not overwritten.
   if(!FarmCargo.Equal(payload,settingsPayload)){settingsPayload=payload==null?null:(byte[])payload.Clone();FarmSettings.TryDeserialize(payload,out decodedSettings);}
   settings=payload==null?null:decodedSettings;
   if(settings==null){
    // Warns only once per component. reportedState also turns true after a good read, so a post
    // that has loaded once never warns later.
    if(payload!=null&&!reportedState){Jotunn.Logger.LogWarning("Farm post settings are unsupported or invalid; preserved for "+zdo.m_uid);reportedState=true;}
    return;
   }
   // The identity is assigned only after settings decoded successfully, so an unreadable post
   // never gets one.
   if(view.IsOwner()&&zdo.GetString(IdentityKey,null)==null)zdo.Set(IdentityKey,Guid.NewGuid().ToString("N"));
   reportedState=true;
  }
  internal string WorkerName=>IsPlanting?GetComponent<PlantingPost>().IsTree?"Grovetender":"Seedsower":"Herdwarden";
  public string GetHoverName()=>IsPlanting?GetComponent<PlantingPost>().IsTree?"Grovetender shrine":"Seedsower shrine":"Herdwarden shrine";

  public string GetHoverText()
  { if(settings==null) return GetHoverName()+"\nSettings unavailable";
    // The second status line is tree status for planting posts and census counts for animal posts.
    // Both end with the cached worker and chest summary.
    return Localization.instance.Localize(GetHoverName()+"\n[<color=yellow><b>$KEY_Use</b></color>] Configure\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Show area")+(IsPlanting?"\n"+GetComponent<PlantingPost>().TreeStatus():"\n"+CensusText())+"\n"+CountStatus();
  }

  /// <summary>
  /// Rebuilt at most once per second. The non-short-circuit &amp; makes both ReadRole calls run, so
  /// both out values are assigned. Crop posts allow one starter chest and three destinations; other
  /// posts allow three chests. The last line is chosen in order: a planting post whose slot 0 is
  /// Empty asks for a stone that summons two workers; an animal post with a companion joining says
  /// so; otherwise, below capacity, an animal post with 0 of 2 living reads "to summon", while 1 of
  /// 2 reads "to replace a lost Herdwarden".
  /// </summary>
  private string CountStatus()
  { if(countStatus!=null&&Time.unscaledTime<nextCountStatus)return countStatus;nextCountStatus=Time.unscaledTime+1f;if(!view||!view.IsValid())return countStatus="";ZDO zdo=view.GetZDO();bool planting=IsPlanting,crop=planting&&!GetComponent<PlantingPost>().IsTree;int living=FarmRoster.Living(zdo),capacity=FarmRoster.Capacity(zdo);string storage;if(crop){bool starterReady=global::Fenvelor.Planting.PlantStorage.ReadRole(zdo,true,false,out var starter)&global::Fenvelor.Planting.PlantStorage.ReadRole(zdo,false,false,out var destination);storage="Chests: starter "+(starterReady?starter.Chests.Count:0)+"/1, destinations "+(starterReady?destination.Chests.Count:0)+"/3";}else{bool ready=planting?PlantStorage.Read(zdo,true,out var plantingStorage):FarmStorageState.TryRead(zdo.GetByteArray("fenvelor.storage.v1",null),out plantingStorage);storage="Chests: "+(ready?plantingStorage.Chests.Count:0)+"/3";}string summon=crop?"Seedsower summoning stone":planting?"Grovetender summoning stone":"Herdwarden summoning stone";bool starterSummon=planting&&FarmRoster.Read(zdo,out var current)&&current.Slots[0].Status==FarmSpiritState.Stage.Empty;bool joining=!planting&&FarmCompanions.Joining(zdo);return countStatus=WorkerName+"s: "+living+"/"+capacity+"\n"+storage+(starterSummon?"\nUse a "+summon+" to summon two "+WorkerName+"s":joining?"\nA second Herdwarden is joining":living<capacity?"\nUse a "+summon+(planting||living>0?" to replace a lost "+WorkerName:" to summon"):"");}
  /// <summary>
  /// Both census calls need the census network and a valid non-ghost view. When either is missing,
  /// Counts returns null and sets the note.
  /// </summary>
  internal string CensusText()=>FarmCensusNetwork.Instance&&(bool)view&&view.IsValid()&&!view.m_ghost?FarmCensusNetwork.Instance.Describe(this,settings):"Counts unavailable";internal FarmCounts Counts(out string note){if(FarmCensusNetwork.Instance&&(bool)view&&view.IsValid()&&!view.m_ghost)return FarmCensusNetwork.Instance.Counts(this,settings,out note);note="Counts unavailable";return null;}

  internal string StorageText()
  {
   // The text is cached for one second, the same as CountStatus.
   if(Time.unscaledTime<nextStorageText)return storageText;
   nextStorageText=Time.unscaledTime+1f;
   if(IsPlanting&&view&&view.IsValid()){
    // The loop runs once, for this post's own kind, tree or seed.
    storageText="";foreach(bool tree in new[]{GetComponent<PlantingPost>().IsTree}){bool ready=PlantStorage.Read(view.GetZDO(),tree,out var linked);storageText+=(tree?"Grovetender: ":"Seedsower: ")+(ready?linked.Chests.Count+" shared chests":"storage unavailable");}return storageText;
   }
   // Animal posts read their own linked-chest list. An unreadable or missing list is reported as
   // such instead of as an empty one.
   if(!view||!view.IsValid()||!FarmStorageState.TryRead(view.GetZDO().GetByteArray("fenvelor.storage.v1",null),out var state)) return storageText="Chest list unavailable";
   storageText="Storage: "+state.Chests.Count+"/3 linked";
   if(state.Chests.Count==0) return storageText+=" — link chests with the command wand";
   // Each entry shows the reason from FarmStorage.Validate when it returns one. Otherwise it shows
   // the chest's localized name and its distance from the post to one decimal place, e.g. "1.
   // <name> (4.3 m)".
   for(int i=0;i<state.Chests.Count;i++){string reason=FarmStorage.Validate(this,state.Chests[i],out var chest);storageText+="\n"+(i+1)+". "+(reason??Localization.instance.Localize(chest.GetHoverName())+" ("+Vector3.Distance(transform.position,chest.transform.position).ToString("0.0")+" m)");}
   return storageText;
  }
  public float GetHoverOffset()=>1f;
  public bool Interact(Humanoid user,bool hold,bool alt)
  {
   // Ignores held use, other players, invalid or ghost views, and users more than 6 m away (36 is
   // that distance squared).
   if(hold||user is not Player player||player!=Player.m_localPlayer||!view||!view.IsValid()||view.m_ghost||(user.transform.position-transform.position).sqrMagnitude>36f)return false;
   // Players without ward access at the post's position get the standard private-zone message.
   if(!PrivateArea.CheckAccess(transform.position,0f,true))
   { user.Message(MessageHud.MessageType.Center,"$msg_privatezone");return false; }
   // Refreshes at once instead of waiting up to two seconds for the repeating call, so a post that
   // has just loaded can open.
   RefreshSettings();
   if(settings==null)
   { user.Message(MessageHud.MessageType.Center,"This shrine is still loading. Try again in a moment.");return false; }
   if(IsPlanting)
   { GetComponent<PlantingPost>().Configure(alt);return true; }
   // Alt-use toggles the area display at the current radius, and plain use opens the settings
   // panel.
   if(alt)
   { FarmBoundary.Toggle(this,settings.Radius);return true; }
   else
   { FarmSettingsPanel.Open(this,settings);return true; }
  }

  /// <summary>
  /// The command wand is tried first. Otherwise the item goes to the spirit network, which decides
  /// the result, but only if it is the offering for this post's kind, comes from the local player
  /// and the post is a valid non-ghost view.
  /// </summary>
  public bool UseItem(Humanoid user,ItemDrop.ItemData item)
  { if(FarmCommandWand.UsePost(this,user,item)) return true;
    if(user is not Player player||player!=Player.m_localPlayer||item==null||!item.m_dropPrefab||item.m_dropPrefab.name!=WorkerContext.OfferingPrefab(this)||!view||!view.IsValid()||view.m_ghost)return false;
    return FarmSpiritNetwork.Instance&&FarmSpiritNetwork.Instance.Submit(this,player,item);
  }
  internal string SpiritText()
  { if(!view||!view.IsValid()||!ZNet.instance||ZDOMan.instance==null||!FarmSpiritNetwork.ReadSlot(view.GetZDO(),out var state,0))return "Spirit state unavailable";
    if(state.Status==FarmSpiritState.Stage.Reserved&&state.Until>ZNet.instance.GetTime().Ticks)return "Spirit summon pending";
    if(IsPlanting)return PlantTwins.Status(view.GetZDO());
    ZDOID id=view.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Target);ZDO spirit=ZDOMan.instance.GetZDO(id);if(spirit!=null){GameObject spiritObject=ZNetScene.instance?ZNetScene.instance.FindInstance(id):null;FarmSpiritTravel travel=spiritObject?spiritObject.GetComponent<FarmSpiritTravel>():null;return "Spirit: "+(travel?travel.Status:"present / not loaded");}
    // Reached when no connected spirit ZDO was found, which can also mean it has not streamed in
    // yet.
    return "None here yet (or still loading). Use a "+(IsPlanting?FarmCommandWand.IsTreePost(this)?"Grovetender":"Seedsower":"Herdwarden")+" summoning stone to summon one.";
  }
  /// <summary>
  /// Cleans up the static list, the repeating refresh, and any panel or boundary tied to this post.
  /// </summary>
  private void OnDestroy(){Loaded.Remove(this);CancelInvoke();FarmSettingsPanel.Close(this);FarmBoundary.Hide(this);}
}

internal static class FarmPostRegistration
{
 internal const string PrefabName="Fenvelor_FarmPost";
 /// <summary>
 /// Register unsubscribes itself first, so it runs only on the first prefab-ready event even if
 /// that event fires again.
 /// </summary>
 internal static void Start(){PrefabManager.OnVanillaPrefabsAvailable+=Register;}
 internal static void Stop(){PrefabManager.OnVanillaPrefabsAvailable-=Register;}
 private static void Register()
 { Stop();
   try
   {
    // Clones the vanilla wood_pole into a wand piece. Every requirement is recoverable when the
    // piece is taken down.
    var post=new Jotunn.Entities.CustomPiece(PrefabName,"wood_pole",new Jotunn.Configs.PieceConfig
    { Name="Herdwarden shrine",
      Description="Centre of an animal farm. Use a Herdwarden summoning stone on it to call a Herdwarden, which harvests your spare animals. Named animals and young are safe.",
      PieceTable="Fenvelor_WandPieces",Category="Fenvelor",
      Requirements=new[]{ new Jotunn.Configs.RequirementConfig("Wood",10,0,true)
                         , new Jotunn.Configs.RequirementConfig("Stone",5,0,true)
                         , new Jotunn.Configs.RequirementConfig("TrophyBoar",1,0,true)}});
    // Throws if the artwork is incomplete. The catch below then logs the error, and the piece is
    // never registered.
    FarmPostVisual.ApplyShrine(post.PiecePrefab);
    post.PiecePrefab.AddComponent<FarmPost>();
    if(!PieceManager.Instance.AddPiece(post))Jotunn.Logger.LogError("Fenvelor could not register the farm post."); else Jotunn.Logger.LogInfo("Fenvelor farm post registered in the Hammer Crafting category.");
   }catch(Exception exception){Jotunn.Logger.LogError("Fenvelor farm post registration failed: "+exception);}
 }
}

internal static class FarmPostVisual
{
 /// <summary>
 /// Loaded once from the embedded resource and reused by every later Install and LoadIcon call.
 /// </summary>
 private static AssetBundle bundle;
 internal const string ShrineResource="Fenvelor.Art.FarmShrineV002",ShrineModelPath="assets/fenvelor/blender/farmpostv002/farmpostv002.prefab",ShrineIconPath="assets/fenvelor/blender/farmpostv002/farmshrineicon.png";
 /// <summary>
 /// Works only after Install has loaded the bundle. Before that, or when the asset is missing, it
 /// throws.
 /// </summary>
 internal static Sprite LoadIcon(string name)
 { Sprite icon=bundle?bundle.LoadAsset<Sprite>("assets/fenvelor/model/"+name.ToLowerInvariant()+".png"):null; if(!icon) throw new InvalidOperationException("Farm post icon missing: "+name);return icon;}
 internal static void Apply(GameObject prefab)=>Install(prefab,false);
 internal static void ApplyShrine(GameObject prefab)=>Install(prefab,true);
 private static void Install(GameObject prefab,bool shrine)
 {
  // The first call copies the embedded resource into memory and loads it as an asset bundle, and
  // any failure throws.
  if(!bundle)
  {
   using Stream stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Fenvelor.Art.Post");
   if(stream==null)throw new InvalidOperationException("Embedded farm post artwork is missing.");
   using MemoryStream buffer=new(); stream.CopyTo(buffer);
   bundle=AssetBundle.LoadFromMemory(buffer.ToArray());
   if(!bundle)throw new InvalidOperationException("Farm post asset bundle could not load.");
  }
  // Shrine art comes from EmbeddedArt, while the plain post uses the bundle.
  GameObject visual=shrine?EmbeddedArt.Asset<GameObject>(ShrineResource,ShrineModelPath):bundle.LoadAsset<GameObject>("assets/fenvelor/model/farmpostvisual.prefab");
  Sprite icon=shrine?EmbeddedArt.Asset<Sprite>(ShrineResource,ShrineIconPath):bundle.LoadAsset<Sprite>("assets/fenvelor/model/farmposticon.png");
  // The shrine model needs at least one renderer and one box collider. The plain post needs
  // exactly two renderers and five box colliders. Both need an icon.
  if(!(shrine?visual&&visual.GetComponentsInChildren<Renderer>(true).Length>0&&visual.GetComponentsInChildren<BoxCollider>(true).Length>0:visual&&visual.GetComponentsInChildren<Renderer>(true).Length==2&&visual.GetComponentsInChildren<BoxCollider>(true).Length==5)||!icon) throw new InvalidOperationException("Farm post artwork is incomplete.");
  WearNTear wearNTear=prefab.GetComponent<WearNTear>();
  Piece piece=prefab.GetComponent<Piece>();
  if(!wearNTear||!piece) throw new InvalidOperationException("Farm post base lacks piece/damage components.");
  // Strips the pole's own LODs, meshes and colliders, so the replacement is the only geometry
  // left.
  foreach(LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
  foreach(Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
  foreach(MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(filter);
  foreach(Collider collider in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
  GameObject replacement=UnityEngine.Object.Instantiate(visual,prefab.transform,false);
  replacement.name="FarmPostVisual";
  // Moves every object in the new model onto the prefab's layer, the same layer the pole's own
  // objects used.
  foreach(Transform child in replacement.GetComponentsInChildren<Transform>(true))child.gameObject.layer=prefab.layer;
  // Every damage stage shows the same model, and the wet and snow variants are cleared. The
  // replacement also supplies the fragments when the piece breaks.
  wearNTear.m_new=wearNTear.m_worn=wearNTear.m_broken=replacement;wearNTear.m_wet=wearNTear.m_snow=wearNTear.m_snowWorn=wearNTear.m_snowBroken=null;
  wearNTear.m_fragmentRoots=new[]{replacement};
  piece.m_icon=icon;
  if(shrine)replacement.AddComponent<FarmShrineMotion>();
  Jotunn.Logger.LogInfo(shrine?"Fenvelor farm shrine model installed.":"Fenvelor reference farm post model installed.");
 }
}
