/*
 * Keeps the per-slot worker records of each shrine: hidden, persistent ZDOs placed at the shrine,
 * each holding a serialized ForageState. Reads go through two static caches: parsed states keyed
 * by ZDO id and checked against its data revision, and, per shrine, the eight slot tokens and the
 * record ZDOs last found near it. Both caches are dropped when a new ZDOMan appears. Only the ZDO
 * owner can save a record, and only the server can find a missing worker or create records.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Reflection; using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Mining;
namespace Fenvelor.Foraging
{
internal sealed class ForageRecord:MonoBehaviour
{
internal ZNetView View;internal const string IdentityKey="fenvelor.forage.slot.v1";
internal const float SlotCacheSeconds=10;internal const int MaxCachedPosts=64,MaxCachedStates=256;
internal static readonly List<ForageRecord> Loaded=new();
/// <summary>
/// Reused only while the ZDO's DataRevision still matches, so any change to the record forces a
/// fresh parse.
/// </summary>
static readonly Dictionary<ZDOID,Parsed> parsed=new();
static readonly Dictionary<ZDOID,SlotCache> slotCaches=new();
static readonly List<ZDO> buffer=new();
sealed class Parsed{internal uint Revision;internal ForageState State;}
/// <summary>
/// Tokens depend only on the shrine identity. Records are rebuilt by a search of the ground near
/// the shrine, and At is negative infinity when the last search did not succeed.
/// </summary>
sealed class SlotCache{internal Guid Identity;internal float At;internal Guid[] Tokens;internal ZDO[] Records;}
static ZDOMan observed;
void Awake(){View=GetComponent<ZNetView>();Loaded.Add(this);}
void OnDestroy(){Loaded.Remove(this);}
static int Prefab=>ForageRegistration.RecordName.GetStableHashCode();
internal static ForageState Read(ZDO record){if(record==null||record.GetPrefab()!=Prefab)return null;return ForageState.Read(record.GetByteArray("fenvelor.forage.state.v1",null));}
internal static ForageState Peek(ZDO record)
{
if(record==null||record.GetPrefab()!=Prefab)return null;
Observe();Parsed cached;if(parsed.TryGetValue(record.m_uid,out cached)&&cached.Revision==record.DataRevision)return cached.State;
// The whole cache is cleared at 256 entries instead of evicting single ones.
if(parsed.Count>=MaxCachedStates)parsed.Clear();
ForageState state=Read(record);parsed[record.m_uid]=new Parsed(){Revision=record.DataRevision,State=state};return state;
}
internal static void Save(ZDO record,ForageState state)
{if(record==null||record.GetOwner()!=ZNet.GetUID()||state.Revision==long.MaxValue)throw new InvalidOperationException("Forage record authority changed");state.Revision++;record.Set("fenvelor.forage.state.v1",state.Serialize());}
internal static ZDO Find(Vector3 anchor,Guid slot){return FarmStorage.Find(anchor,2f,IdentityKey,slot,Prefab);}
internal static ZDO Post(ForageState s){return FarmStorage.Find(s.Anchor,2f,ForagePost.IdentityKey,s.Post,ForageRegistration.PostName.GetStableHashCode());}
internal static ZDO Worker(ZDO record,ForageState s)
{ZDOMan man=ZDOMan.instance;ZDO worker=record==null?null:man?.GetZDO(record.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target));if(worker==null||worker.GetPrefab()!=ForageRegistration.SpiritName.GetStableHashCode()||worker.GetString("fenvelor.forage.worker.v1","")!=s.Worker.ToString("N"))return null;return worker;}
internal static ZDO For(ForageSpirit spirit){if(!spirit||!spirit.View||!spirit.View.IsValid())return null;ZDO z=spirit.View.GetZDO();if(!FarmStorage.Identity(z,IdentityKey,out Guid slot))return null;Vector3 anchor=z.GetVec3("fenvelor.forage.anchor.v1",Vector3.zero);return Find(anchor,slot);}
/// <summary>
/// A different ZDOMan means a new world or session, so ids cached earlier no longer apply.
/// </summary>
static void Observe(){if(observed!=ZDOMan.instance){Forget();observed=ZDOMan.instance;}}
internal static void Forget(){slotCaches.Clear();parsed.Clear();}
internal static void Forget(ZDO Post){if(Post!=null)slotCaches.Remove(Post.m_uid);}
/// <summary>
/// Records that are null don't count against freshness; a record counts as stale once it is invalid
/// or ZDOMan holds another object under its id.
/// </summary>
static bool Fresh(SlotCache C){foreach(ZDO R in C.Records){if(R==null)continue;if(!R.IsValid()||ZDOMan.instance?.GetZDO(R.m_uid)!=R)return false;}return true;}
static SlotCache Cached(ZDO Post,Guid Identity)
{
Observe();
// A cache is reused only for the same identity, for under 10 s, and while every record it found is
// still live.
if(slotCaches.TryGetValue(Post.m_uid,out SlotCache cache)&&cache.Identity==Identity&&Time.unscaledTime-cache.At<SlotCacheSeconds&&Fresh(cache))return cache;
// Tokens are only rebuilt when the shrine identity changes; going past 64 shrines clears all
// entries.
if(cache==null||cache.Identity!=Identity){if(slotCaches.Count>=MaxCachedPosts)slotCaches.Clear();cache=new(){Identity=Identity,Tokens=new Guid[8],Records=new ZDO[8]};for(int S=0;S<cache.Tokens.Length;S++)cache.Tokens[S]=ForageState.SlotToken(Identity,S);slotCaches[Post.m_uid]=cache;}
Array.Clear(cache.Records,0,cache.Records.Length);
// A non-zero result from CollectPrefab leaves every record null and At at negative infinity, so
// the next call searches again and EnsureSlots creates nothing from a partial search.
cache.At=FarmCensus.CollectPrefab(Post.GetPosition(),2f,Prefab,buffer)==0?Time.unscaledTime:float.NegativeInfinity;
if(cache.At>float.NegativeInfinity)for(int S=0;S<cache.Tokens.Length;S++)cache.Records[S]=FarmStorage.FindInRecords(buffer,IdentityKey,cache.Tokens[S],Prefab);
buffer.Clear();return cache;
}
internal static IEnumerable<ZDO> Slots(ZDO Post)
{if(Post==null||!FarmStorage.Identity(Post,ForagePost.IdentityKey,out Guid Identity))yield break;SlotCache cache=Cached(Post,Identity);int Allowed=ForageAttachment.WorkerSlots(Post);for(int slot=0;slot<cache.Records.Length;slot++)if(slot<Allowed||cache.Records[slot]!=null)yield return cache.Records[slot];}
/// <summary>
/// Slots without a record or state give null and are not counted.
/// </summary>
internal static int Living(ZDO post){return Slots(post).Count(Record=>Peek(Record)?.Living==true);}
internal static bool ProvenDestroyed(ZDOID id){return id!=ZDOID.None&&ZDOMan.instance!=null&&ZDOMan.instance.m_deadZDOs.ContainsKey(id);}
internal static bool FindDisconnectedWorker(Guid token,out ZDO found)
{
// The result means the search was possible and unambiguous: true with null when no spirit matches,
// and false when not on the server or when two spirits share the token.
found=null;if(!ZNet.instance||!ZNet.instance.IsServer()||ZDOMan.instance==null)return false;
string wanted=token.ToString("N");
foreach(ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String,"fenvelor.forage.worker.v1".GetStableHashCode()))
{ZDO z=ZDOMan.instance.GetZDO(id);if(z!=null&&z.IsValid()&&z.GetPrefab()==ForageRegistration.SpiritName.GetStableHashCode()&&z.GetString("fenvelor.forage.worker.v1","")==wanted){if(found!=null){found=null;return false;}found=z;}}
return true;
}
internal static void EnsureSlots(ZDO post)
{
if(!ZNet.instance||!ZNet.instance.IsServer()||!FarmStorage.Identity(post,ForagePost.IdentityKey,out Guid Post))return;
SlotCache cache=Cached(post,Post);if(cache.At==float.NegativeInfinity)return;
int usable=ForageAttachment.WorkerSlots(post);bool created=false;
for(int S=0;S<usable;S++)if(cache.Records[S]==null){
// Each new record gets its slot token, so later searches match it through FindInRecords.
ZDO z=ZDOMan.instance.CreateNewZDO(post.GetPosition(),Prefab);z.SetPrefab(Prefab);z.Persistent=true;z.Set(IdentityKey,cache.Tokens[S].ToString("N"));
Save(z,new ForageState(){Post=Post,SlotIdentity=cache.Tokens[S],Slot=S,Anchor=post.GetPosition(),LastPosition=post.GetPosition(),DeliverSpot=post.GetPosition()});created=true;
}
// The post's cache entry is dropped so the next lookup finds the new records; Notice is sent
// whether or not anything was created.
if(created)Forget(post);ForageActivity.Instance?.Notice(post);
}
}
}
