/*
 * Manages the box-shaped trigger of a gate and tests whether a moving point has passed into it.
 * Init takes the box, turns off every collider under the gate and can fill the box with an 8×8
 * orange checker. SetSolid and SetSpent later toggle the solid colliders and the visible surface.
 * Points converted by Local are tested by Crossed through ChaosGateRules, which is pure
 * arithmetic. ChaosGateState records which ids have already used a gate.
 */
using System.Linq;
using UnityEngine;

namespace LanleVo.ChaosSystems {
 public sealed class ChaosGateGeometry:MonoBehaviour {
  BoxCollider aperture;Collider[] solids;int normal;Renderer[] surface;bool[] surfaceEnabled;
  /// <summary>
  /// True once Init has received a live trigger box; Local and Crossed dereference it.
  /// </summary>
  internal bool Valid=>aperture;
  internal void Init(BoxCollider trigger,bool fallbackPanel=true,Renderer[] triggerSurface=null){
   surface=triggerSurface;
   aperture=trigger;
   // Solid colliders are collected before the loop below disables everything, so SetSolid can
   // re-enable just these later.
   solids=GetComponentsInChildren<Collider>(true).Where(c=>!c.isTrigger).ToArray();
   // The aperture trigger is disabled here too and SetSolid never turns it back on, so passage is
   // detected only through Crossed.
   foreach(var c in GetComponentsInChildren<Collider>(true))c.enabled=false;
   // Without a trigger the method returns here and surfaceEnabled stays unset, so SetSpent does
   // nothing.
   if(!aperture){if(ChaosPlugin.Instance)ChaosPlugin.Instance.Note("Chaos Gate: native aperture unavailable; please send the log.");return;}
   if(ChaosPlugin.Instance)ChaosPlugin.Instance.Note("Chaos Gate geometry: aperture="+aperture.name+" size="+aperture.size+" rotation="+aperture.transform.localRotation+" solidColliders="+solids.Length);
   // The thinnest dimension of the box is used as the axis of passage.
   normal=ChaosGateRules.NormalAxis(aperture.size.x,aperture.size.y,aperture.size.z);
   if(fallbackPanel){
    // u and v are the other two axes; for example, normal 2 gives u=0 and v=1.
    int u=normal==0?2:0,v=normal==1?2:1;
    for(int i=0;i<8;i++)for(int k=0;k<8;k++){var panel=ChaosVisual.Shape(PrimitiveType.Cube,"Orange checker",(i+k)%2==0?new Color(1,.45f,.04f,.45f):new Color(.65f,.19f,.01f,.25f),Vector3.one);
     panel.transform.SetParent(aperture.transform,false);
     // Each cell is one eighth of the box along u and v and at most 0.04 thick; a box of size
     // (4,3,0.2) gives cells of 0.5 by 0.375 by 0.04.
     var scale=aperture.size;scale[normal]=Mathf.Min(scale[normal],.04f);scale[u]/=8;scale[v]/=8;
     // Offsets run from -3.5 to 3.5 cells, which centres the grid on the box; cell i=0 sits 1.75
     // below the centre along u in that example.
     var pos=aperture.center;pos[u]+=(i-3.5f)*scale[u];pos[v]+=(k-3.5f)*scale[v];
     panel.transform.localPosition=pos;panel.transform.localScale=scale;}
   }
   // With the checker, the surface is every renderer under the aperture, including the new cubes;
   // the enabled states captured here are what SetSpent restores.
   if(fallbackPanel)surface=aperture.GetComponentsInChildren<Renderer>(true);if(surface==null)surface=new Renderer[0];surfaceEnabled=surface.Select(r=>r&&r.enabled).ToArray();
  }
  /// <summary>
  /// Spent hides the surface; unspent restores each renderer to its state at Init instead of
  /// forcing it on.
  /// </summary>
  internal void SetSpent(bool spent){if(surface!=null&&surfaceEnabled!=null)for(int i=0;i<surface.Length;i++)if(surface[i])surface[i].enabled=!spent&&surfaceEnabled[i];}
  internal void SetSolid(bool active){if(solids!=null)foreach(var c in solids)if(c)c.enabled=active;if(aperture)aperture.enabled=false;}
  /// <summary>
  /// Returns the point in the box's local units, relative to the box centre; Crossed expects both
  /// points in this form.
  /// </summary>
  internal Vector3 Local(Vector3 world){return aperture.transform.InverseTransformPoint(world)-aperture.center;}
  internal bool Crossed(Vector3 previous,Vector3 current,float radius){
   // Any axis scaled near zero would make the radius division below blow up, so the test returns
   // false instead.
   var scale=aperture.transform.lossyScale;if(Mathf.Min(Mathf.Abs(scale.x),Mathf.Min(Mathf.Abs(scale.y),Mathf.Abs(scale.z)))<.001f)return false;
   // Steps longer than 15 world units (225 squared) never count.
   if(aperture.transform.TransformVector(current-previous).sqrMagnitude>225f)return false;
   // The radius is divided by each axis's scale to turn a world distance into local units; radius
   // 0.5 on a box scaled 2 on x becomes 0.25.
   var size=aperture.size;return ChaosGateRules.Entered(previous.x,previous.y,previous.z,current.x,current.y,current.z,size.x,size.y,size.z,radius/Mathf.Abs(scale.x),radius/Mathf.Abs(scale.y),radius/Mathf.Abs(scale.z));}
 }
 public static class ChaosGateRules {
  /// <summary>
  /// Slab test of the segment a to b against a box of size s grown by r on each side, both centred
  /// at the origin. It returns true only when a starts outside the grown box and part of the
  /// segment lies inside it. For s.x=2 and r.x=0.5 the half-width is 1.5; a.x=-3 and b.x=0 give an
  /// entry at 0.5 and an exit at 1.5 along x.
  /// </summary>
  public static bool Entered(double ax,double ay,double az,double bx,double by,double bz,
   double sx,double sy,double sz,double rx,double ry,double rz){
   var a=new[]{ax,ay,az};var b=new[]{bx,by,bz};var s=new[]{sx,sy,sz};var r=new[]{rx,ry,rz};
   double enter=0,exit=1;bool inside=true;
   for(int i=0;i<3;i++){
    // Non-finite values, a size of zero or less, or a negative radius reject the step.
    if(!Finite(a[i])||!Finite(b[i])||!Finite(s[i])||!Finite(r[i])||s[i]<=0||r[i]<0)return false;
    double half=s[i]*.5+r[i],delta=b[i]-a[i];
    if(System.Math.Abs(a[i])>half)inside=false;
    // With no motion on this axis, the segment is either inside on it for its whole length or not
    // at all.
    if(System.Math.Abs(delta)<1e-9){if(System.Math.Abs(a[i])>half)return false;continue;}
    double first=(-half-a[i])/delta,last=(half-a[i])/delta;
    if(first>last){double swap=first;first=last;last=swap;}
    // Entry is the latest slab entry and exit the earliest exit, starting from the step's 0 to 1
    // range; if entry passes exit, the segment misses.
    enter=System.Math.Max(enter,first);exit=System.Math.Min(exit,last);if(enter>exit)return false;
   }
   // A point that starts inside was already in the box and is not counted again.
   return !inside&&enter<=1&&exit>=0;
  }
  static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
  /// <summary>
  /// Ties go to the earlier axis, so (1,1,2) gives 0.
  /// </summary>
  public static int NormalAxis(float x,float y,float z){return x<=y&&x<=z?0:y<=z?1:2;}
  /// <summary>
  /// Plane test: the normal coordinate must change sign, and where it reaches zero the other
  /// coordinates must lie within half the size plus the radius. Going from 0.5 to -0.5 on the
  /// normal crosses at t=0.5.
  /// </summary>
  public static bool Crossed(double ax,double ay,double az,double bx,double by,double bz,
   double sx,double sy,double sz,int normal,double radius){var a=new[]{ax,ay,az};var b=new[]{bx,by,bz};
   if(normal<0||normal>2||sx<=0||sy<=0||sz<=0||radius<0)return false;
   double s=a[normal]-b[normal];
   // Zero counts as non-negative, and steps along the normal shorter than 0.0001 are rejected
   // before the division.
   if(a[normal]<0==b[normal]<0||System.Math.Abs(s)<.0001)return false;
   double t=a[normal]/s;var size=new[]{sx,sy,sz};
   for(int i=0;i<3;i++)if(i!=normal&&System.Math.Abs(a[i]+(b[i]-a[i])*t)>size[i]*.5+radius)return false;
   return true;
  }
 }
 /// <summary>
 /// Set of ids that have already used a gate; TryActivate is true only the first time for each id.
 /// </summary>
 public sealed class ChaosGateState {
  readonly System.Collections.Generic.HashSet<ulong> spent=new System.Collections.Generic.HashSet<ulong>();
  public bool TryActivate(ulong id){return spent.Add(id);}public bool Contains(ulong id){return spent.Contains(id);}
  public ulong[] Spent(){return spent.ToArray();}
  /// <summary>
  /// Replaces the whole set with the given ids; null leaves it empty.
  /// </summary>
  public void Synchronize(ulong[] ids){spent.Clear();if(ids!=null)foreach(var id in ids)spent.Add(id);}
  public void Clear(){spent.Clear();}
 }
}
