/*
 * Binds each placed attachment piece to the closest fishing post and turns its kind's effect on or
 * off in that post's ZDO. On the piece's owner, a timer in Bind stamps a new piece with a fresh
 * identity, the post's identity and the post's position, or destroys it when no post is near or
 * the post already has that kind. RefreshPost runs on the post's owner, keeps one chosen
 * attachment per kind, sets the effect flag and destroys extras it owns. Destroyed identities are
 * cached from the ZDO manager's destroy event, and the server also writes a persistent tombstone
 * that a later refresh can check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Fenvelor.Fishing;

/// <summary>Three independent build-time fishing attachments.</summary>
internal sealed class FishingAttachment:MonoBehaviour, Hoverable
{
  /// <summary>
  /// ZDO keys on the piece: the identity of the post it is bound to, its own random identity, and
  /// the post position used to find that post again.
  /// </summary>
  internal const string BindingKey="fenvelor.fishing.attachment.post.v1";
  internal const string IdentityKey="fenvelor.fishing.attachment.identity.v1";
  internal const string AnchorKey="fenvelor.fishing.attachment.anchor.v1";
  internal const string DestroyedKey="fenvelor.fishing.attachment.destroyed";
  /// <summary>
  /// Kind indexes Prefabs, Names, Benefits and Costs, so those arrays must keep this order; Kinds
  /// is their length.
  /// </summary>
  internal const int Jetty=0;
  internal const int Chime=1;
  internal const int Net=2;
  internal const int Kinds=3;
  /// <summary>
  /// Radius in metres for gathering attachments around a post, also shown in the hover and
  /// placement messages.
  /// </summary>
  internal const float Reach=5;
  internal const float ChimeSpeed=1.5f;
  internal const float NetChance=.5f;

  internal static readonly string[] Prefabs={
    "Fenvelor_FishingJetty",
    "Fenvelor_FishingChime",
    "Fenvelor_FishingNet"
  };
  internal static readonly string[] Names={
    "Netcaster jetty",
    "Netcaster chime",
    "Netcaster net"
  };
  internal static readonly string[] Benefits={
    "Room for "+4+" Netcasters instead of "+2,
    "The Netcasters cast half again as fast",
    "Every catch has a 50% chance of a second fish"
  };
  internal static readonly(string ,int)[][] Costs={
    new[]{("FineWood",20),("Bronze",4),("Resin",10)},
    new[]{("FineWood",40),("Silver",12),("Chain",6)},
    new[]{("FineWood",60),("LinenThread",70)}
  };

  /// <summary>
  /// Every live instance, added in Awake and removed in OnDestroy; VisualTargets reads it.
  /// </summary>
  internal static readonly List<FishingAttachment>Loaded=[];
  /// <summary>
  /// Identities of attachment ZDOs seen destroyed under the current ZDOMan; cleared whenever that
  /// manager changes.
  /// </summary>
  static readonly HashSet<string>Destroyed=[];
  static Harmony patches;
  static ZDOMan world;
  [SerializeField]internal int Kind;
  ZNetView view;
  /// <summary>
  /// Per-kind keys on the post ZDO: the effect flag, and the identity of the attachment chosen to
  /// provide it.
  /// </summary>
  internal static string EffectKey(int kind){return "fenvelor.fishing.attachment.active."+kind;}
  internal static string ChosenKey(int kind){return "fenvelor.fishing.attachment.id."+kind;}
  internal static bool Active(ZDO post,int kind){return post!=null&&post.GetBool(EffectKey(kind));}
  /// <summary>
  /// 4 slots with an active jetty, otherwise 2; a null post reads as inactive, so it gives 2 slots
  /// and speed 1.
  /// </summary>
  internal static int WorkerSlots(ZDO post){return Active(post,Jetty)?4:2;}
  internal static float Speed(ZDO post){return Active(post,Chime)?ChimeSpeed:1;}
  internal static bool Netted(ZDO post){return Active(post,Net);}
  /// <summary>
  /// Ranks living workers by summon time, then slot, and reports whether this worker falls past the
  /// slot count. Example: with no jetty there are 2 slots, so of three living workers the one
  /// summoned last is retiring.
  /// </summary>
  internal static bool Retiring(ZDO post,FishingState worker)
  {
    if(post==null||worker==null||!worker.Living)return false;
    var seats=FishingRecord.Slots(post)
      .Select(FishingRecord.Peek)
      .Where(s=>s!=null&&s.Living)
      .OrderBy(s=>s.SummonedAt)
      .ThenBy(s=>s.Slot)
      .Skip(WorkerSlots(post));
    return seats.Any(s=>s.Worker==worker.Worker);
  }
  void Awake(){view=GetComponent<ZNetView>();Loaded.Add(this);}
  /// <summary>
  /// Bind first runs after 0.2 s, then every 2 s; ObserveWorld re-hooks the destroy listener if the
  /// ZDO manager has changed.
  /// </summary>
  void Start(){ObserveWorld();InvokeRepeating("Bind",.2f,2);}
  void OnDestroy(){CancelInvoke();Loaded.Remove(this);}

  /// <summary>
  /// Acts only for the owner of a placed piece, not a ghost. A bound piece only checks whether the
  /// post chose another attachment of its kind; an unbound player-built piece binds to the nearest
  /// post or is destroyed.
  /// </summary>
  void Bind()
  {
    if(!view||!view.IsValid()||!view.IsOwner()||view.m_ghost)return;
    var zdo=view.GetZDO();
    var saved=zdo.GetString(BindingKey,null);
    if(saved!=null)
    {
      // The post is sought within 2 m of the stored anchor by identity; an unparsable binding
      // searches with Guid.Empty.
      var post=global::Fenvelor.Farming.FarmStorage.Find(zdo.GetVec3(AnchorKey,transform.position),2,"fenvelor.fishing.post.v1",Guid.TryParse(zdo.GetString(BindingKey),out var id)?id:Guid.Empty,"Fenvelor_FishingPost".GetStableHashCode());
      if(post!=null)
      {
        var chosen=post.GetString(ChosenKey(Kind));
        // An empty choice means the post has not refreshed yet, so the piece waits.
        if(chosen.Length>0&&chosen!=zdo.GetString(IdentityKey))
        {
          List<ZDO>peers=[];
          // Removal needs a ready census that still holds the chosen piece, so a winner that is
          // gone or unloaded does not remove its rivals.
          if(global::Fenvelor.Farming.FarmCensus.CollectPrefab(post.GetPosition(),Reach,Prefabs[Kind].GetStableHashCode(),peers)==global::Fenvelor.Farming.FarmCensus.State.Ready&&
            peers.Any(z=>z!=null&&z.IsValid()&&z.GetString(IdentityKey)==chosen))Reject();
        }
      }
      return;
    }
    var piece=GetComponent<Piece>();
    // A creator of 0 means the piece was not placed by a player; it is left unbound.
    if(!piece||piece.GetCreator()==0)return;
    var nearest=Nearest(transform.position);
    // Duplicate also answers true while the census is not ready, so an uncertain check ends in
    // removal.
    if(!nearest||Duplicate(nearest,Kind,zdo.m_uid)){Reject();return;}
    // A 32-digit hex Guid; RefreshPost orders rival pieces by it ordinally.
    zdo.Set(IdentityKey,Guid.NewGuid().ToString("N"));
    zdo.Set(BindingKey,nearest.View.GetZDO().GetString("fenvelor.fishing.post.v1"));
    zdo.Set(AnchorKey,nearest.transform.position);
  }
  /// <summary>
  /// Removes the piece through its WearNTear; a piece without one is left in place.
  /// </summary>
  void Reject(){var wear=GetComponent<WearNTear>();if(wear)wear.Destroy();}
  /// <summary>
  /// Matches the stored binding against loaded posts; null for a ghost, an unbound piece, or a post
  /// that is not loaded.
  /// </summary>
  internal FishingPost BoundPost()
  {
    if(!view||!view.IsValid()||view.m_ghost)return null;
    var binding=view.GetZDO().GetString(BindingKey);
    if(binding.Length==0)return null;
    return FishingPost.Loaded.FirstOrDefault(p=>p&&p.View&&p.View.IsValid()&&p.View.GetZDO().GetString("fenvelor.fishing.post.v1")==binding);
  }
  /// <summary>
  /// Transforms of loaded attachments bound to the post, plus the placement ghost when this post is
  /// its nearest, deduplicated and capped at 4.
  /// </summary>
  internal static Transform[]VisualTargets(FishingPost post,FishingAttachment ghost){var targets=Loaded.Where(a=>a&&a.isActiveAndEnabled&&a.BoundPost()==post).Select(a=>a.transform).ToList();if(ghost&&ghost.gameObject.activeInHierarchy&&Nearest(ghost.transform.position)==post)targets.Add(ghost.transform);return targets.Distinct().Take(4).ToArray();}
  /// <summary>
  /// Squared distances are compared, so the starting bound of 25 limits the search to 5 m. On an
  /// exact tie the smaller identity Guid wins, giving every client the same choice; posts without a
  /// parsable identity are skipped.
  /// </summary>
  internal static FishingPost Nearest(Vector3 position)
  {
    FishingPost best=null;float bestDistance=25;Guid bestId=Guid.Empty;
    foreach(var post in FishingPost.Loaded)
    {
      if(!post||!post.View||!post.View.IsValid()||post.View.m_ghost||!global::Fenvelor.Farming.FarmStorage.Identity(post.View.GetZDO(),"fenvelor.fishing.post.v1",out var id))continue;
      var distance=(post.transform.position-position).sqrMagnitude;
      if(distance>bestDistance||(distance==bestDistance&&best&&id.CompareTo(bestId)>=0))continue;
      bestDistance=distance;best=post;bestId=id;
    }
    return best;
  }
  /// <summary>
  /// True when any attachment of the kind other than except is bound to the post; ZDOID.None, used
  /// at placement, excludes nothing.
  /// </summary>
  internal static bool Duplicate(FishingPost post,int kind,ZDOID except)
  {
    var identity=post.View.GetZDO().GetString("fenvelor.fishing.post.v1");
    List<ZDO>peers=[];
    if(global::Fenvelor.Farming.FarmCensus.CollectPrefab(post.transform.position,Reach,Prefabs[kind].GetStableHashCode(),peers)!=global::Fenvelor.Farming.FarmCensus.State.Ready)return true;
    return peers.Any(z=>z!=null&&z.IsValid()&&z.m_uid!=except&&z.GetString(BindingKey)==identity);
  }
  internal static void RefreshPost(ZDO post)
  {
    // Only the owner of a fishing post with an identity changes its flags.
    if(post==null||post.GetOwner()!=ZNet.GetUID()||post.GetPrefab()!="Fenvelor_FishingPost".GetStableHashCode()||post.GetString("fenvelor.fishing.post.v1").Length==0)return;
    var identity=post.GetString("fenvelor.fishing.post.v1");
    List<ZDO>peers=[];
    for(var kind=0;kind<Kinds;kind++)
    {
      if(global::Fenvelor.Farming.FarmCensus.CollectPrefab(post.GetPosition(),Reach,Prefabs[kind].GetStableHashCode(),peers)!=global::Fenvelor.Farming.FarmCensus.State.Ready)continue;
      // Ordinal order by identity gives every owner the same fallback winner.
      var sorted=peers.Where(z=>z!=null&&z.IsValid()&&z.GetString(BindingKey)==identity).OrderBy(z=>z.GetString(IdentityKey),StringComparer.Ordinal).ToArray();
      var saved=post.GetString(ChosenKey(kind));
      var wasActive=post.GetBool(EffectKey(kind));
      // With no bound piece found, the flag is cleared only when the chosen piece is known gone:
      // no saved choice, a cached destruction, or a tombstone; a merely unloaded one keeps it on.
      if(sorted.Length>0)
      {
        // A saved choice still present keeps its place, else the lowest identity wins. Example:
        // saved "b" among "a" and "b" stays "b"; if "b" is gone, "a" is chosen.
        var chosen=sorted.FirstOrDefault(z=>z.GetString(IdentityKey)==saved)??sorted[0];
        var selected=chosen.GetString(IdentityKey);
        if(selected!=saved)post.Set(ChosenKey(kind),selected);
        if(!wasActive)post.Set(EffectKey(kind),true);
        foreach(var loser in sorted.Where(z=>!ReferenceEquals(z,chosen)))
        {
          var attachment=global::Fenvelor.Farming.FarmRecoveryRecord.Instance<FishingAttachment>(loser);
          // Only losers owned here are destroyed; others go when their owner's Bind sees the
          // chosen identity.
          if(attachment&&loser.GetOwner()==ZNet.GetUID())attachment.Reject();
        }
      }
      else if(wasActive&&(saved.Length==0||Destroyed.Contains(saved)||HasTombstone(post,saved)))post.Set(EffectKey(kind),false);
    }
  }
  internal static void ObserveWorld()
  {
    // Nothing changes while the same manager is current; a new one drops the old subscription and
    // clears the cache.
    if(ReferenceEquals(world,ZDOMan.instance))return;
    if(world!=null)world.m_onZDODestroyed-=DestroyedObject;
    world=ZDOMan.instance;Destroyed.Clear();
    if(world!=null)world.m_onZDODestroyed+=DestroyedObject;
  }
  /// <summary>
  ///   Records a destroyed Attachment and, on the server, leaves one immutable
  ///   tombstone the live post may verify on a later refresh.
  /// </summary>
  static void DestroyedObject(ZDO zdo)
  {
    // ZDOs without this identity key are ignored.
    var identity=zdo.GetString(IdentityKey);
    if(identity.Length==0)return;
    Destroyed.Add(identity);
    if(ZNet.instance&&ZNet.instance.IsServer())
    {
      // Placed at the stored anchor, the post's position, falling back to the piece's own
      // position, so HasTombstone's 2 m search around the post can find it.
      var tomb=ZDOMan.instance.CreateNewZDO(zdo.GetVec3(AnchorKey,zdo.GetPosition()),"Fenvelor_FarmHarvestAllowance".GetStableHashCode());
      tomb.SetPrefab("Fenvelor_FarmHarvestAllowance".GetStableHashCode());
      tomb.Persistent=true;
      tomb.Set(DestroyedKey,identity);
      tomb.Set(BindingKey,zdo.GetString(BindingKey));
    }
  }
  /// <summary>Verifies the immutable tombstone.</summary>
  static bool HasTombstone(ZDO post,string identity)
  {
    List<ZDO>records=[];
    // Needs a ready census and a record naming both this identity and this post.
    return global::Fenvelor.Farming.FarmCensus.CollectPrefab(post.GetPosition(),2,"Fenvelor_FarmHarvestAllowance".GetStableHashCode(),records)==global::Fenvelor.Farming.FarmCensus.State.Ready&&
      records.Any(r=>r!=null&&r.IsValid()&&r.GetString(DestroyedKey)==identity&&r.GetString(BindingKey)==post.GetString("fenvelor.fishing.post.v1"));
  }
  /// <summary>
  /// One line per kind, separated by blank lines, e.g. "Netcaster jetty — Connected".
  /// </summary>
  internal static string Describe(ZDO post){return string.Join("\n\n",Enumerable.Range(0,Kinds).Select(i=>Names[i]+" — "+(Active(post,i)?"Connected":"Not connected")));}
  public string GetHoverName()=>Names[Kind];
  public float GetHoverOffset()=>0;
  /// <summary>
  /// The build hint shows only while the piece has no binding.
  /// </summary>
  public string GetHoverText()=>Names[Kind]+"\n"+Benefits[Kind]+(view&&view.IsValid()&&view.GetZDO().GetString(BindingKey).Length>0?"":"\nNot connected — build it within "+Reach.ToString("0")+" m of a Netcaster shrine");
  internal static void StartPatches()
  {
    // Starting again first removes any earlier patch and destroy listener.
    StopPatches();patches=new("com.calnotro.fenvelor.fishing.attachments");
    patches.Patch(AccessTools.Method(typeof(Player),nameof(Player.TryPlacePiece)),prefix:new(typeof(FishingAttachment),nameof(Place)));
  }
  /// <summary>
  /// Prefix on placement: other pieces pass through; an attachment is placed only if a post is near
  /// the ghost and has none of its kind, else the result is false and a message is shown.
  /// </summary>
  static bool Place(Player __instance,Piece __0,ref bool __result)
  {
    var attachment=__0?__0.GetComponent<FishingAttachment>():null;
    if(!attachment)return true;
    var ghost=__instance.m_placementGhost;
    var post=ghost?Nearest(ghost.transform.position):null;
    if(post&&!Duplicate(post,attachment.Kind,ZDOID.None))return true;
    __result=false;global::Fenvelor.Farming.FarmCommandWand.Say(post?"This Netcaster shrine already has a "+Names[attachment.Kind].ToLowerInvariant():"Build it within "+Reach.ToString("0")+" m of a Netcaster shrine");
    return false;
  }
  internal static void StopPatches(){patches?.UnpatchSelf();patches=null;if(world!=null)world.m_onZDODestroyed-=DestroyedObject;world=null;Destroyed.Clear();}
}
