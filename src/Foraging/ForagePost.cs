/*
 * Runs the shrine piece that Wildbringers work for, and the shared helpers that other code uses to
 * read its settings from the shrine's ZDO. Each loaded shrine joins the static Loaded list and,
 * once a second, the instance that owns the ZDO stamps a permanent identity, turns work on by
 * default and asks for the worker record slots to be created. The static helpers work out the
 * clamped search radius, a flat-ground inside test, a settings revision counter and the message
 * that says why the shrine cannot work yet. Player actions become hover text, a window, or
 * commands sent through ForageNetwork.
 */
using System; using System.Collections.Generic; using UnityEngine;
using Fenvelor.Farming;
using Fenvelor.Mining;
namespace Fenvelor.Foraging
{
internal sealed class ForagePost : MonoBehaviour,Interactable,Hoverable
{
internal ZNetView View;internal const string IdentityKey="fenvelor.forage.post.v1";
internal const string RadiusKey="rb_forage_radius";
internal const string SettingsRevisionKey="rb_forage_settings_rev";
internal const float DefaultRadius=100f;internal const float BaseRadius=100f;internal const float MaxRadius=500f;internal const float MinRadius=10f;internal const float HoverSeconds=0.25f;internal const string Name="Wildbringer shrine";
/// <summary>
/// Initialize first runs 0.1 s after spawn and then every second, so a shrine whose ownership moves
/// to this peer is set up on the next tick.
/// </summary>
void Awake(){View=GetComponent<ZNetView>();Loaded.Add(this);InvokeRepeating("Initialize",.1f,1f);}
void Initialize()
{
// ObserveWorld runs on every peer; the steps after it run only on the owner, because only the
// owner may write the ZDO.
ForageAttachment.ObserveWorld();if(!View||!View.IsValid()||!View.IsOwner())return;ZDO Post=View.GetZDO();
if(string.IsNullOrEmpty(Post.GetString(IdentityKey,"")))Post.Set(IdentityKey,Guid.NewGuid().ToString("N"));
// A missing value reads as -1, so a new shrine starts with work switched on, and a value that was
// already stored is left alone.
if(Post.GetLong("fenvelor.post.work.v1",-1L)<0)Post.Set("fenvelor.post.work.v1",1L);
ForageAttachment.RefreshPost(Post);ForageRecord.EnsureSlots(Post);
}
void OnDestroy(){CancelInvoke();Loaded.Remove(this);}
internal static readonly List<ForagePost> Loaded=new();
/// <summary>
/// Example: a stored 600 is clamped to 500, then cut to the attachment limit if that is lower; a
/// null ZDO or a NaN value falls back to BaseRadius, 100.
/// </summary>
internal static float Radius(ZDO Post){float limit=ForageAttachment.RadiusLimit(Post);return Mathf.Min(ClampRadius(Post?.GetFloat(RadiusKey,BaseRadius)??BaseRadius),limit);}
internal static float ClampRadius(float Value){return float.IsNaN(Value)||float.IsInfinity(Value)?BaseRadius:Mathf.Clamp(Value,MinRadius,MaxRadius);}
/// <summary>
/// Height is ignored. Anchor (0,0,0) and point (60,5,80) give 3600+6400=10000, which equals 100²
/// and so counts as inside. Radii outside 10 to 520 are refused outright.
/// </summary>
internal static bool Inside(Vector3 Anchor,Vector3 Point,float Radius){if(!FarmCensus.Point(Anchor).IsValid||!FarmCensus.Point(Point).IsValid||float.IsNaN(Radius)||Radius<MinRadius||Radius>MaxRadius+20)return false;float dx=Point.x-Anchor.x,dz=Point.z-Anchor.z;return dx*dx+dz*dz<=Radius*Radius;}
internal static float Flat(Vector3 A,Vector3 B){A.y=B.y=0;return Vector3.Distance(A,B);}
/// <summary>
/// A null post gives -1 and a post that was never bumped gives 0, so commands can tell the two
/// apart.
/// </summary>
internal static long SettingsRevision(ZDO Post){return Post?.GetLong(SettingsRevisionKey,0)??-1;}
/// <summary>
/// Stops at long.MaxValue instead of wrapping round to a negative revision.
/// </summary>
internal static void Bump(ZDO Post){long Revision=SettingsRevision(Post);Post.Set(SettingsRevisionKey,Revision<long.MaxValue?Revision+1:Revision);}
internal static string SetupGap(ZDO Post)
{
if(Post==null)return "Shrine unavailable";
ForageOutputs Outputs=ForageOutputs.Of(Post);
if(Outputs==null||Outputs.Chests.Count==0)return "Link a chest with the command wand";
return null;
}
internal static string WorkGate(ZDO Post)
{
// Any ZDO that is not a shrine gets null, meaning nothing blocks its work.
if(Post==null||Post.GetPrefab()!=ForageRegistration.PostName.GetStableHashCode())return null;
return SetupGap(Post);
}
public string GetHoverName(){return Name;}
public float GetHoverOffset(){return 1.2f;}
string hoverText;float hoverAt;
public string GetHoverText()
{
if(!View||!View.IsValid())return Name;
// The text is rebuilt at most every 0.25 s of unscaled time, because it counts slots and reads
// states on every call.
if(hoverText!=null&&Time.unscaledTime-hoverAt<HoverSeconds)return hoverText;
hoverAt=Time.unscaledTime;
ZDO Post=View.GetZDO();
ForageOutputs chests=ForageOutputs.Of(Post);
int living=ForageRecord.Living(Post);
int workers=ForageAttachment.WorkerSlots(Post);
return hoverText=Localization.instance.Localize("Wildbringer shrine\n[<color=yellow><b>$KEY_Use</b></color>] Configure")
+"\nWildbringers: "+living+"/"+workers
+"\nChests: "+(chests!=null?chests.Chests.Count:0)+"/"+6
+(living<workers?"\nUse a Wildbringer summoning stone here to summon a Wildbringer":"");
}
public bool Interact(Humanoid user,bool hold,bool alt)
{
// Only a short press by the local player opens the window.
if(hold||user!=Player.m_localPlayer)return false;
ForagePanel.OpenPost(this);return true;
}
public bool UseItem(Humanoid user,ItemDrop.ItemData item)
{
if(user!=Player.m_localPlayer||item==null||!item.m_dropPrefab)return false;
if(FarmCommandWand.IsWand(item))return ForageSelection.Use(View&&View.IsValid()?View.GetZDO():null,null,user,item);
string Item=item.m_dropPrefab.name;if(Item=="Fenvelor_RenewalRune"){return ForageNetwork.Instance?ForageNetwork.Instance.Request(new ForageNetwork.Command(){Action=ForageNetwork.Action.Renew,Subject=View.GetZDO().m_uid,Revision=SettingsRevision(View.GetZDO())}):false;}
// When a key is already fitted, the message is shown and true is returned, so the item is not
// passed on to any other use.
if(DungeonKey.IsKey(item)){ZDO PostKey=View.GetZDO();if(DungeonKey.Read(PostKey)!=null){ForageNetwork.Say("A key is already in this shrine. Take it back from the shrine's window first.");return true;}return ForageNetwork.Instance?ForageNetwork.Instance.Request(new ForageNetwork.Command(){Action=ForageNetwork.Action.FitKey,Subject=PostKey.m_uid,Revision=SettingsRevision(PostKey),Data=FarmWorkerInventory.Signature(item)}):false;}
if(Item!="Fenvelor_ForageOffering")return false;
// Every command returns false when no ForageNetwork instance exists, which leaves the item unused.
return ForageNetwork.Instance?ForageNetwork.Instance.Request(new ForageNetwork.Command(){Action=ForageNetwork.Action.Summon,Subject=View.GetZDO().m_uid}):false;
}
}
}
