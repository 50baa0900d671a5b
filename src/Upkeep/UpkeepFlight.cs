/*
 * Moves a hovering worker and picks places for it to hover beside an object. While working, Step
 * moves straight at the target. Otherwise it eases toward the target, pulled in front of the first
 * obstacle seen from the anchor's eye height, with a new check every 0.1 seconds. Spot measures an
 * object's collider bounds, and PickSpot chooses the nearest side point that is free and in sight,
 * kept above ground and water. The hit buffers and layer mask are static and shared by every
 * instance.
 */
using UnityEngine;

namespace Fenvelor.Upkeep
{
    internal sealed class UpkeepFlight
    {
        internal const float Margin=.7f,SpotFree=.45f,HomeFree=.45f,HomeHold=7f,HomeSeconds=.1f,HomeAhead=.5f,ThroughReach=3f,IdleEase=.28f;
        private static int mask;private float nextHome;
        private float blocked=float.PositiveInfinity;private Vector3 velocity;
        internal static float WaterLine => ZoneSystem.instance?ZoneSystem.instance.m_waterLevel:30;
        internal Vector3 Step(Vector3 at,Vector3 target,float speed,float dt,bool working,Vector3 anchor)
        {
            // Zeroing the smoothing velocity makes later easing start from rest.
            if(working){Hold();return Vector3.MoveTowards(at,target,speed*dt);}
            Vector3 eye=anchor+Vector3.up*1.6f;
            // Between sphere casts, the last blocked distance is reused.
            if(Time.unscaledTime>=nextHome){nextHome=Time.unscaledTime+HomeSeconds;blocked=HomeBlocked(eye,target);}
            return Ease(at,PullIn(eye,target,blocked),ref velocity,speed,dt);
        }
        private static float HomeBlocked(Vector3 eye,Vector3 preferred)
        {
            Vector3 span=preferred-eye;float best=float.PositiveInfinity;if(span.magnitude<.001f)return best;
            float far=span.magnitude+HomeAhead;Ray ray=new Ray(eye,span.normalized);int taken=Physics.SphereCastNonAlloc(eye,HomeFree,ray.direction,hits,far,Mask,QueryTriggerInteraction.Ignore);
            // Rigidbody colliders are ignored. A hit at distance zero means the sphere started
            // inside the collider, so a ray against that collider gives the gap, less the sphere
            // radius and not below zero.
            for(int i=0;i<taken;i++){RaycastHit hit=hits[i];if(hit.collider.attachedRigidbody)continue;float gap=hit.distance;if(gap<=0){if(!hit.collider.Raycast(ray,out RaycastHit near,far))continue;gap=Mathf.Max(0,near.distance-HomeFree);}if(gap<best)best=gap;}
            return best;
        }
        internal static Vector3 PullIn(Vector3 eye,Vector3 preferred,float blocked)
        {
            // Example: a target 10 m from the eye, blocked at 4 m, gives the point 4 m along the
            // same line. An infinite block keeps the target.
            Vector3 span=preferred-eye;float distance=span.magnitude;return distance>blocked?eye+span/distance*blocked:preferred;
        }
        /// <summary>
        /// Zero means the mask has not been computed yet, so it is built on first use.
        /// </summary>
        private static int Mask=>mask!=0?mask:(mask=LayerMask.GetMask("Default","static_solid","piece","terrain","vehicle"));
        private static readonly RaycastHit[] hits=new RaycastHit[32];private static readonly Collider[] overlaps=new Collider[32];
        private static bool Overlapping(Vector3 point,float radius)=>Physics.OverlapSphereNonAlloc(point,radius,overlaps,Mask,QueryTriggerInteraction.Ignore)>0;
        internal static bool Spot(GameObject thing,Vector3 from,out Vector3 spot)
        {
            // With no enabled solid colliders, the bounds fall back to a half-metre box at the
            // object's position.
            spot=Vector3.zero;if(!thing)return false;Bounds body=new Bounds(thing.transform.position,Vector3.one*.5f);bool first=true;
            foreach(Collider c in thing.GetComponentsInChildren<Collider>())if(!c.isTrigger&&c.enabled){if(first){body=c.bounds;first=false;}else body.Encapsulate(c.bounds);}
            Vector3 center=body.center;float water=WaterLine+.6f;Transform root=thing.transform;
            // The lowest allowed height is 0.6 m above the water line, or 0.5 m above ground if
            // that is higher.
            spot=PickSpot(center,body.extents,from,point=>{float ground;return !ZoneSystem.instance||!ZoneSystem.instance.GetGroundHeight(point,out ground)?water:Mathf.Max(water,ground+.5f);},point=>!Overlapping(point,SpotFree),point=>InSight(point,center,root));return true;
        }
        internal static Vector3 PickSpot(Vector3 center,Vector3 reach,Vector3 from,System.Func<Vector3,float> lowest,System.Func<Vector3,bool> free,System.Func<Vector3,bool> sight)
        {
            // Candidates sit 0.7 m beyond the bounds on four sides and above, and each is raised
            // to the lowest allowed height.
            var positions=new System.Collections.Generic.List<Vector3>{center+Vector3.right*(reach.x+Margin),center+Vector3.left*(reach.x+Margin),center+Vector3.forward*(reach.z+Margin),center+Vector3.back*(reach.z+Margin),center+Vector3.up*(reach.y+Margin)};
            for(int i=0;i<positions.Count;i++){Vector3 p=positions[i];p.y=Mathf.Max(p.y,lowest(p));positions[i]=p;}
            // The spot beneath is offered only if it is already high enough. It is never lifted.
            Vector3 under=center+Vector3.down*(reach.y+Margin);if(under.y>=lowest(under))positions.Add(under);
            positions.Sort((a,b)=>(a-from).sqrMagnitude.CompareTo((b-from).sqrMagnitude));
            foreach(Vector3 p in positions)if(free(p)&&sight(p))return p;
            Vector3 rise=new Vector3(center.x,center.y+reach.y+Margin,center.z);rise.y=Mathf.Max(rise.y,lowest(rise));
            // If none qualifies, points above the top are tried in 0.5 m steps up to 3 m, needing
            // only free space. For a top at 11 m the tries run from 11.7 to 14.7. After that, the
            // nearest candidate is used.
            for(float r=0;r<=ThroughReach;r+=.5f){Vector3 above=rise+Vector3.up*r;if(free(above))return above;}
            return positions[0];
        }
        private static bool InSight(Vector3 point,Vector3 center,Transform thing)
        {
            Vector3 span=center-point;float far=span.magnitude;if(far<.01f)return true;int taken=Physics.RaycastNonAlloc(point,span/far,hits,far,Mask,QueryTriggerInteraction.Ignore);
            float gap=float.MaxValue;bool clear=true;
            // Only the nearest hit decides: the point is in sight when that hit belongs to the
            // object, or when there is no hit at all.
            for(int i=0;i<taken;i++)if(hits[i].distance<gap){gap=hits[i].distance;clear=hits[i].transform.IsChildOf(thing);}
            return clear;
        }
        internal static Vector3 Ease(Vector3 at,Vector3 point,ref Vector3 velocity,float speed,float dt)
        {
            // Smoothing takes about 0.28 s, and speed caps how fast the point moves.
            return Vector3.SmoothDamp(at,point,ref velocity,IdleEase,speed,dt);
        }
        internal void Hold(){velocity=Vector3.zero;}
    }
}
