/*
 * Draws a temporary area cue around one hauler post: a ground ring of radius 30 plus two vertical
 * circles in perpendicular planes that suggest a sphere. A single static instance means at most
 * one post's cue exists at a time. Toggle builds or removes it with a 15 s lifetime, Preview makes
 * it last until Linger caps it back to 15 s, and Update destroys it when the post, the local
 * player or the time runs out.
 */
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Hauling;
sealed class HaulerBoundary:MonoBehaviour{
internal static readonly Color Color=new(1,.15f,.12f,.9f);static HaulerBoundary active;HaulerPost post;Material material;float expires,nextGround;BoundaryRing ground;readonly LineRenderer[] meridians=new LineRenderer[2];
internal static bool Shown(HaulerPost target)=>active&&active.post==target;
internal static void Preview(HaulerPost target){if(!Shown(target))Toggle(target);if(active)active.expires=float.PositiveInfinity;}
/// <summary>
/// Any existing cue is destroyed first, so toggling the post already shown simply hides it.
/// </summary>
internal static void Toggle(HaulerPost target){bool same=Shown(target);if(active){Destroy(active.gameObject);active=null;}if(same||!target)return;
	Shader shader=Shader.Find("Sprites/Default")??Shader.Find("Unlit/Color");if(!shader)return;
	GameObject root=new("Fenvelor hauler post area");active=root.AddComponent<HaulerBoundary>();active.post=target;active.expires=Time.unscaledTime+15;
	active.material=new(shader){color=Color.white};active.ground=new(root.transform,active.material,"Hauler post boundary",Color);
	for(int i=0;i<2;i++)active.meridians[i]=BoundaryRing.Line(root.transform,active.material,"Hauler sphere cue",new(1,.2f,.13f,.2f),true);active.Draw();}
/// <summary>
/// The geometry is rebuilt at most once a second, while Update resizes the ground ring every frame.
/// </summary>
void Draw(){var center=post.transform.position;ground.Draw(center,30,true);foreach(var l in meridians)l.positionCount=BoundaryRing.Samples(30);
	for(int m=0;m<2;m++)for(int i=0;i<meridians[m].positionCount;i++){float a=Mathf.PI*2*i/meridians[m].positionCount;float x=Mathf.Cos(a)*30,y=Mathf.Sin(a)*30;
		meridians[m].SetPosition(i,center+(m==0?new Vector3(x,y,0):new Vector3(0,x,y)));}nextGround=Time.unscaledTime+1;}
internal static void Linger(HaulerPost target){if(Shown(target))active.expires=Mathf.Min(active.expires,Time.unscaledTime+15);}
internal static void Hide(HaulerPost target){if(Shown(target)){Destroy(active.gameObject);active=null;}}
/// <summary>
/// Line width follows camera distance each frame, scaled down to 0.65 of the ground ring's width.
/// </summary>
void Update(){if(!post||!Player.m_localPlayer||Time.unscaledTime>=expires){Destroy(gameObject);return;}if(Time.unscaledTime>=nextGround)Draw();ground.Resize(post.transform.position,30);var camera=Utils.GetMainCamera();float distance=camera?Vector3.Distance(camera.transform.position,post.transform.position):0;foreach(var l in meridians)l.widthMultiplier=BoundaryRing.Width(distance)*.65f;}
/// <summary>
/// The material is created per cue, so it is destroyed together with the cue.
/// </summary>
void OnDestroy(){if(active==this)active=null;if(material)Destroy(material);}
}
