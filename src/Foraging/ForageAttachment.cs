/*
 * Attachment pieces placed within 5 m of a Wildbringer shrine switch on one of four effects that
 * the static queries read from the shrine's ZDO: worker slots, radius limit, dungeon work and
 * speed. Each placed attachment binds itself on its owner by writing a fresh identity, the
 * shrine's identity and the shrine's position into its own ZDO. RefreshPost runs on the shrine's
 * owner and picks one attachment per kind, stores that attachment's identity as the chosen
 * pointer, sets the effect flag and tears down extra copies it owns. Destruction is caught through
 * ZDOMan's destroyed event, which records identities locally and, on the server, leaves a
 * persistent tombstone. A Harmony prefix on Player.TryPlacePiece refuses placements that have no
 * shrine in reach or that duplicate an existing kind.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib; using UnityEngine; using Fenvelor.Farming; namespace Fenvelor.Foraging {
// The owner's second decision about a Wildbringer shrine. Each attachment is a

// different building, materials and verb: Resin for staying, Obsidian for

// deeper reach, Surtling core for work beneath roofs, Chain for speed. The


// slot and anchor identities remain the shrine's; the attachment cannot

// redirect its neighbour.
internal sealed class ForageAttachment:MonoBehaviour,Hoverable{
/// <summary>
/// Kind values 0 to 3 index Prefabs, Names, Benefits and Costs in parallel, and Kinds is the loop
/// bound for them; Reach is the binding distance in metres.
/// </summary>
internal const string BindingKey="fenvelor.forage.attachment.post.v1";internal const string IdentityKey="fenvelor.forage.attachment.identity.v1";internal const string AnchorKey="fenvelor.forage.attachment.anchor.v1";internal const string DestroyedKey="fenvelor.forage.attachment.destroyed";internal const int Camp=0,Cairn=1,Lantern=2,Chime=3,Kinds=4;internal const float Reach=5f,ChimeSpeed=1.5f;
internal static readonly string[] Prefabs={"Fenvelor_ForageCamp","Fenvelor_ForageCairn","Fenvelor_ForageLantern","Fenvelor_ForageChime"},Names={"Wildbringer camp","Wildbringer cairn","Wildbringer lantern","Wildbringer chime"},Benefits={"Room for 8 Wildbringers instead of 4","The radius can be set up to 500 m instead of 100 m","The Wildbringers go into dungeons you have cleared, for what lies about and what the chests hold (scrap iron stays for the Orebringers)","The Wildbringers work half again as fast"};
internal static readonly (string Item,int Amount)[][] Costs={new[]{("Wood",20),("Bronze",4),("Resin",10)},new[]{("Stone",75),("Silver",18),("Obsidian",15)},new[]{("Iron",15),("FineWood",30),("SurtlingCore",5)},new[]{("FineWood",55),("BlackMetal",22),("Chain",8)}};
internal static readonly List<ForageAttachment> Loaded=new List<ForageAttachment>();
/// <summary>
/// Destroyed holds identities of attachment ZDOs seen destroyed during this session, and it is
/// emptied whenever the observed ZDOMan changes.
/// </summary>
static readonly HashSet<string> Destroyed=new HashSet<string>();static Harmony patches;static ZDOMan world;[SerializeField]internal int Kind;
ZNetView view;
internal static string EffectKey(int kind)=>"fenvelor.forage.attachment.active."+kind;
internal static string ChosenKey(int kind)=>"fenvelor.forage.attachment.id."+kind;
internal static bool Active(ZDO post,int kind)=>post!=null&&post.GetBool(EffectKey(kind));
internal static int WorkerSlots(ZDO post)=>Active(post,Camp)?8:4;internal static float RadiusLimit(ZDO post)=>Active(post,Cairn)?500f:100f;
internal static bool Dungeons(ZDO post)=>Active(post,Lantern);
/// <summary>
/// Living records are ranked by SummonedAt, then by Slot, and the first WorkerSlots of them are
/// skipped. For example, with six living workers and no camp the limit is 4, so the two
/// latest-summoned workers count as retiring.
/// </summary>
internal static float Speed(ZDO post)=>Active(post,Chime)?1.5f:1f;internal static bool Retiring(ZDO post,ForageState worker)=>post!=null&&worker!=null&&worker.Living&&ForageRecord.Slots(post).Select(ForageRecord.Peek).Where(s=>s!=null&&s.Living).OrderBy(s=>s.SummonedAt).ThenBy(s=>s.Slot).Skip(WorkerSlots(post)).Any(s=>s.Worker==worker.Worker);
/// <summary>
/// Start hooks the destroyed event before polling begins; Bind then runs every 2 s after a 0.2 s
/// delay.
/// </summary>
void Awake(){view=GetComponent<ZNetView>();Loaded.Add(this);}void Start(){ObserveWorld();InvokeRepeating(nameof(Bind),.2f,2f);}
void OnDestroy(){CancelInvoke();Loaded.Remove(this);}
void Bind(){
// Only the owner of a real, non-ghost piece binds or rejects it, so only one client writes to this
// ZDO.
if(!view||!view.IsValid()||!view.IsOwner()||view.m_ghost)return;ZDO attached=view.GetZDO();
// The live chosen pointer on the shrine is authoritative.
if(attached.GetString(BindingKey,null)!=null){ZDO post=FarmStorage.Find(attached.GetVec3(AnchorKey,transform.position),2f,"fenvelor.forage.post.v1",System.Guid.TryParse(attached.GetString(BindingKey,""),out System.Guid b)?b:System.Guid.Empty,"Fenvelor_ForagePost".GetStableHashCode());string chosen=post?.GetString(ChosenKey(Kind));if(post!=null&&!string.IsNullOrEmpty(chosen)&&chosen!=attached.GetString(IdentityKey)){var slot=new List<ZDO>();if(FarmCensus.CollectPrefab(post.GetPosition(),Reach,Prefabs[Kind].GetStableHashCode(),slot)==FarmCensus.State.Ready&&slot.Any(z=>z!=null&&z.IsValid()&&z.GetString(IdentityKey)==chosen))Reject();}return;}
// An unbound piece with no recorded creator is left alone.
Piece piece=GetComponent<Piece>();if(!piece||piece.GetCreator()==0L)return;
// Duplicate ignores this piece's own uid and reports a duplicate whenever the census is
// incomplete, so an uncertain count also tears the piece down.
ForagePost shrine=Nearest(transform.position);if(!shrine||Duplicate(shrine,Kind,attached.m_uid)){Reject();return;}
// Once BindingKey is set, later Bind calls take the already-bound branch, which only compares this
// identity with the shrine's chosen pointer.
attached.Set(IdentityKey,Guid.NewGuid().ToString("N"));attached.Set(BindingKey,shrine.View.GetZDO().GetString("fenvelor.forage.post.v1"));attached.Set(AnchorKey,shrine.transform.position);
}
void Reject(){WearNTear wear=GetComponent<WearNTear>();if(wear)wear.Destroy(null,false);}  
/// <summary>
/// Matches loaded shrines by identity string, so this returns null while the piece is unbound or
/// its shrine is not loaded.
/// </summary>
internal ForagePost BoundPost(){if(!view||!view.IsValid()||view.m_ghost)return null;string binding=view.GetZDO().GetString(BindingKey);return binding.Length==0?null:ForagePost.Loaded.FirstOrDefault(p=>p&&p.View&&p.View.IsValid()&&p.View.GetZDO().GetString("fenvelor.forage.post.v1")==binding);}
internal static Transform[] VisualTargets(ForagePost post,ForageAttachment ghost){
// Collects attachments bound to this shrine, adds the placement ghost if this shrine is nearest to
// it, removes duplicates and keeps at most five.
var targets=Loaded.Where(a=>a&&a.isActiveAndEnabled&&(UnityEngine.Object)a.BoundPost()==post).Select(a=>a.transform).ToList();
// A fleeting ghost with no binding cannot be mistaken for a placed one;
// bounded to the five that fit with the core.
if(ghost&&ghost.gameObject.activeInHierarchy&&Nearest(ghost.transform.position)==post)targets.Add(ghost.transform);
return targets.Distinct().Take(5).ToArray();}
/// <summary>
/// bestDistance starts at Reach squared (25), so only shrines within 5 m qualify. An equal distance
/// is settled by the smaller Guid, which gives the same pick on every client. Shrines without a
/// valid identity are skipped.
/// </summary>
internal static ForagePost Nearest(Vector3 position){ForagePost best=null;float bestDistance=Reach*Reach;Guid bestIdentity=Guid.Empty;foreach(var post in ForagePost.Loaded){if(!post||!post.View||!post.View.IsValid()||post.View.m_ghost||!FarmStorage.Identity(post.View.GetZDO(),"fenvelor.forage.post.v1",out Guid postIdentity))continue;float distance=(post.transform.position-position).sqrMagnitude;if(distance>bestDistance||(distance==bestDistance&&best&&postIdentity.CompareTo(bestIdentity)>=0))continue;best=post;bestDistance=distance;bestIdentity=postIdentity;}return best;}
// Fail closed on a truncated census.
internal static bool Duplicate(ForagePost post,int kind,ZDOID except){string identity=post.View.GetZDO().GetString("fenvelor.forage.post.v1");var older=new List<ZDO>();if(FarmCensus.CollectPrefab(post.transform.position,Reach,Prefabs[kind].GetStableHashCode(),older)!=FarmCensus.State.Ready)return true;return older.Any(z=>z!=null&&z.IsValid()&&z.m_uid!=except&&z.GetString(BindingKey)==identity);}
/// <summary>
/// Only the owner of a real shrine ZDO edits its pointers and flags.
/// </summary>
internal static void RefreshPost(ZDO post){
// A torn census leaves the snapshot untrustworthy, so retire nothing.
if(post==null||post.GetOwner()!=ZNet.GetUID()||post.GetPrefab()!="Fenvelor_ForagePost".GetStableHashCode())return;
string identity=post.GetString("fenvelor.forage.post.v1");if(identity.Length==0)return;var attachments=new List<ZDO>();
// When a kind's census is not Ready, that kind is skipped and its flag and pointer stay as they
// were. Copies are ordered ordinally by identity.
for(int kind=0;kind<Kinds;kind++){if(FarmCensus.CollectPrefab(post.GetPosition(),Reach,Prefabs[kind].GetStableHashCode(),attachments)!=FarmCensus.State.Ready)continue;ZDO[] copies=attachments.Where(z=>z!=null&&z.IsValid()&&z.GetString(BindingKey)==identity).OrderBy(z=>z.GetString(IdentityKey),StringComparer.Ordinal).ToArray();
string saved=post.GetString(ChosenKey(kind));bool targetInTrustedCensus=post.GetBool(EffectKey(kind));
// The saved pick is kept while it is still present; otherwise the lowest identity wins. With saved
// "c" missing and copies "a" and "b", the pointer becomes "a". Extras are rejected only when they
// are loaded and owned here.
if(copies.Length>0){ZDO chosen=copies.FirstOrDefault(z=>z.GetString(IdentityKey)==saved)??copies[0];string chosenIdentity=chosen.GetString(IdentityKey);if(chosenIdentity!=saved)post.Set(ChosenKey(kind),chosenIdentity);if(!targetInTrustedCensus)post.Set(EffectKey(kind),true);foreach(ZDO extra in copies.Where(z=>z!=chosen)){var component=FarmRecoveryRecord.Instance<ForageAttachment>(extra);if(component&&extra.GetOwner()==ZNet.GetUID())component.Reject();}continue;}
// A missing chosen ZDO with its tombstone is definite destruction;
// otherwise trust the explicit target.
if(targetInTrustedCensus){if(string.IsNullOrEmpty(saved)||Destroyed.Contains(saved)||HasTombstone(post,saved))post.Set(EffectKey(kind),false);}}}
/// <summary>
/// Moves the handler to a new ZDOMan instance and drops identities recorded from the previous one.
/// </summary>
internal static void ObserveWorld(){if(world==ZDOMan.instance)return;if(world!=null)world.m_onZDODestroyed-=DestroyedObject;world=ZDOMan.instance;Destroyed.Clear();if(world!=null)world.m_onZDODestroyed+=DestroyedObject;}
/// <summary>
/// ZDOs without an attachment identity are ignored.
/// </summary>
static void DestroyedObject(ZDO zdo){string identity=zdo.GetString(IdentityKey);if(identity.Length==0)return;
// The tombstone sits at the recorded anchor, which is the shrine's position, so HasTombstone's 2 m
// census around the shrine finds it. It also carries the shrine identity so the match is specific
// to that shrine.
Destroyed.Add(identity);if(ZNet.instance&&ZNet.instance.IsServer()){ZDO tombstone=ZDOMan.instance.CreateNewZDO(zdo.GetVec3(AnchorKey,zdo.GetPosition()),"Fenvelor_FarmHarvestAllowance".GetStableHashCode());tombstone.SetPrefab("Fenvelor_FarmHarvestAllowance".GetStableHashCode());tombstone.Persistent=true;tombstone.Set(DestroyedKey,identity);tombstone.Set(BindingKey,zdo.GetString(BindingKey));}}
/// <summary>
/// Needs a complete census plus matches on both the attachment and shrine identities; anything less
/// returns false, and the effect is then kept.
/// </summary>
static bool HasTombstone(ZDO post,string identity){var tombstones=new List<ZDO>();return FarmCensus.CollectPrefab(post.GetPosition(),2f,"Fenvelor_FarmHarvestAllowance".GetStableHashCode(),tombstones)==FarmCensus.State.Ready&&tombstones.Any(r=>r!=null&&r.IsValid()&&r.GetString(DestroyedKey)==identity&&r.GetString(BindingKey)==post.GetString("fenvelor.forage.post.v1"));}
/// <summary>
/// Gives one connection line per kind, separated by blank lines.
/// </summary>
internal static string Describe(ZDO post)=>string.Join("\n\n",Enumerable.Range(0,Kinds).Select(i=>Names[i]+" — "+(Active(post,i)?"Connected":"Not connected")));
public string GetHoverName()=>Names[Kind];
public float GetHoverOffset()=>0f;
/// <summary>
/// The placement hint is shown only while the piece is unbound.
/// </summary>
public string GetHoverText()=>Names[Kind]+"\n"+Benefits[Kind]+(view&&view.IsValid()&&view.GetZDO().GetString(BindingKey).Length>0?"":"\nNot connected — build it within "+Reach.ToString("0")+" m of a Wildbringer shrine");
/// <summary>
/// Unpatching first keeps repeated calls from stacking the prefix.
/// </summary>
internal static void StartPatches(){StopPatches();patches=new Harmony("com.calnotro.fenvelor.forage.attachments");patches.Patch(AccessTools.Method(typeof(Player),nameof(Player.TryPlacePiece)),prefix:new HarmonyMethod(typeof(ForageAttachment),nameof(Place)));}
/// <summary>
/// Returning true lets TryPlacePiece run as normal; otherwise __result is false and the player is
/// told why. ZDOID.None means no existing attachment is excluded from the duplicate check.
/// </summary>
static bool Place(Player __instance,Piece __0,ref bool __result){ForageAttachment added=__0?__0.GetComponent<ForageAttachment>():null;if(!added)return true;GameObject ghost=__instance.m_placementGhost;ForagePost shrine=ghost?ForageAttachment.Nearest(ghost.transform.position):null;if(shrine&&!Duplicate(shrine,added.Kind,ZDOID.None))return true;__result=false;FarmCommandWand.Say(shrine?"This Wildbringer shrine already has a "+Names[added.Kind].ToLowerInvariant():"Build it within "+Reach.ToString("0")+" m of a Wildbringer shrine");return false;}
/// <summary>
/// Also detaches the destroyed handler and clears the recorded identities, so a later StartPatches
/// begins clean.
/// </summary>
internal static void StopPatches(){patches?.UnpatchSelf();patches=null;if(world!=null)world.m_onZDODestroyed-=DestroyedObject;world=null;Destroyed.Clear();}
}}
