/*
 * Plays a twelve second nuclear blast at a point: a fireball that swells over about half a second,
 * three staggered expanding shockwave rings, and a 25-sphere mushroom cloud that rises and then
 * fades. Spawn clamps the inputs and builds the pieces. Update animates them from unscaled time
 * and destroys the object at the end. Each ring passes its current radius to PushPlayers, which
 * shoves the locally owned driver once as a wave front crosses them.
 */
using Game;
using Obstacles;
using UnityEngine;

namespace LanleVo.RaceWorkshop {
public sealed class NukeBlastEffects : MonoBehaviour {
 class Ring { public LineRenderer line; public Material material; public float delay; public float lastRadius; public readonly System.Collections.Generic.HashSet<int> hit=new(); }
 readonly System.Collections.Generic.List<Ring> rings=new();
 /// <summary>
 /// Player indices already shoved by any ring. The set is shared by all three waves, so a driver is
 /// pushed at most once per blast, and drivers that Spawn pre-fills are never pushed.
 /// </summary>
 readonly System.Collections.Generic.HashSet<int> affectedPlayers=new();
 readonly System.Collections.Generic.List<Transform> cloud=new(); readonly System.Collections.Generic.List<Renderer> cloudRenderers=new();
 readonly System.Collections.Generic.List<Material> materials=new(); Transform fireball; Renderer fireRenderer; float started,lethalRadius,shockRadius,shockForce;
 const float ShockDuration=3.8f, Lifetime=12f; const int Segments=72;
 internal static void Spawn(Vector3 centre,float radius,float waveRadius,float pushStrength,System.Collections.Generic.IEnumerable<int> initiallyAffected=null){
  var go=new GameObject("Nuclear explosion visuals and shockwave"); go.transform.position=centre; var component=go.AddComponent<NukeBlastEffects>(); component.Begin(Mathf.Clamp(radius,1f,200f),Mathf.Clamp(waveRadius,1f,500f),Mathf.Clamp(pushStrength,0f,50f)); if(initiallyAffected!=null)foreach(var player in initiallyAffected)component.affectedPlayers.Add(player);
 }
 void Begin(float radius,float waveRadius,float pushStrength){ started=Time.unscaledTime; lethalRadius=radius; shockRadius=waveRadius; shockForce=pushStrength;
  // Fireball and basic geometry.
  var fire=WorkshopVisual.Shape(PrimitiveType.Sphere,"Rapid expanding nuclear fireball",new Color(1,.55f,.14f,1),Vector3.one); fire.transform.SetParent(transform,false); fireball=fire.transform; fireRenderer=fire.GetComponent<Renderer>();
  // Independent visible waves, each starting shortly after the previous one.
  for(int index=0;index<3;index++){var ring=new GameObject("Shockwave distortion ring "+(index+1)); ring.transform.SetParent(transform,false); var line=ring.AddComponent<LineRenderer>(); line.useWorldSpace=false; line.loop=true; line.positionCount=Segments; var material=WorkshopVisual.Material(new Color(.8f,.94f,1,.56f)); line.sharedMaterial=material; materials.Add(material); line.startWidth=line.endWidth=1; line.numCornerVertices=2; rings.Add(new Ring{line=line,material=material,delay=index*.22f});}
  // Mushroom cloud: a visibly divided stem and a broader three dimensional cap that fades out.
  for(int index=0;index<25;index++){bool cap=index>=9;var part=WorkshopVisual.Shape(PrimitiveType.Sphere,cap?"Mushroom cloud cap":"Mushroom cloud stem",new Color(.48f,.42f,.37f,.78f),Vector3.one); part.transform.SetParent(transform,false); cloud.Add(part.transform); cloudRenderers.Add(part.GetComponent<Renderer>());}
 }
 /// <summary>
 /// Sets _BaseColor and _Color wherever the shader has them, so the tint works with either colour
 /// property; a missing renderer is ignored.
 /// </summary>
 static void Tint(Renderer r,Color c){ if(!r)return; var m=r.sharedMaterial; if(m.HasProperty("_BaseColor"))m.SetColor("_BaseColor",c); if(m.HasProperty("_Color"))m.SetColor("_Color",c); }
 static void Tint(Material m,Color c){ if(!m)return; if(m.HasProperty("_BaseColor"))m.SetColor("_BaseColor",c); if(m.HasProperty("_Color"))m.SetColor("_Color",c); }
 void Update(){
  // Age uses unscaled time, so a slowed or zero timeScale does not stall the effect. grow is a
  // cubic ease-out over .55 s: at age .275, blastT is .5 and grow is 1-.5³ = .875.
  float age=Time.unscaledTime-started; if(age>=Lifetime){Destroy(gameObject);return;} float blastT=Mathf.Clamp01(age/.55f); float grow=1-Mathf.Pow(1-blastT,3);
  // Active lethal explosion; grows quickly and is hidden after a short time.
  if(fireball){float size=Mathf.Max(1,lethalRadius*2*grow);fireball.localScale=Vector3.one*size;Tint(fireRenderer,new Color(1f,.65f,.2f,1f));if(age>1.1f)fireball.gameObject.SetActive(false);} 
  // Each ring lives for ShockDuration after its delay of 0, .22 or .44 s. Its radius eases out as
  // 1-(1-t)^1.6, which is about .67 of shockRadius at t=.5. Alpha falls as (1-t)², and width
  // starts at 2.25% of shockRadius (2.25 for a 100-unit wave) with a floor of .08.
  for(int index=0;index<rings.Count;index++){var ring=rings[index];var t=(age-ring.delay)/ShockDuration;if(t<0||t>=1){ring.line.enabled=false;continue;}ring.line.enabled=true;float radius=shockRadius*(1-Mathf.Pow(1-t,1.6f));float alpha=.62f*(1-t)*(1-t);ring.line.startWidth=ring.line.endWidth=Mathf.Max(.08f,shockRadius*.0225f*(1-t));Tint(ring.material,new Color(.76f,.92f,1,alpha));
   // The points form a horizontal circle lifted by up to .4 at mid-wave. PushPlayers must run
   // before lastRadius is overwritten, because it tests the band between last frame's radius and
   // this one.
   for(int index2=0;index2<Segments;index2++){var angle=index2*Mathf.PI*2/Segments;ring.line.SetPosition(index2,new Vector3(Mathf.Cos(angle)*radius,Mathf.Sin(t*Mathf.PI)*.4f,Mathf.Sin(angle)*radius));}PushPlayers(ring,radius,t);ring.lastRadius=radius;
  }
  // Stem and cap visibly advance from the ground and spread wider.
  float riseT=Mathf.Clamp01(age/2.4f),fade=Mathf.Clamp01((Lifetime-age)/5f),rise=lethalRadius*(.2f+.95f*riseT);
  // Nine stem spheres stack up to .9 of rise on a narrow circle, and sixteen cap spheres ring
  // wider at rise with a sine wobble. rise climbs from .2 to 1.15 times lethalRadius over 2.4 s,
  // and fade stays at 1 until age 7 and reaches 0 at 12.
  for(int index=0;index<cloud.Count;index++){bool cap=index>=9;float angle=cap?(index-9)*Mathf.PI*2/16:index*Mathf.PI*2/9;float spread=cap?lethalRadius*(.24f+.18f*riseT):lethalRadius*.09f;float y=cap?rise+lethalRadius*.06f*Mathf.Sin(index*2.4f):rise*(.06f+index*.105f);cloud[index].localPosition=new Vector3(Mathf.Cos(angle)*spread,y,Mathf.Sin(angle)*spread);float ball=cap?lethalRadius*(.36f+.13f*riseT):lethalRadius*(.18f+.085f*riseT);cloud[index].localScale=Vector3.one*Mathf.Max(1,ball);Tint(cloudRenderers[index],new Color(.42f,.39f,.36f,.75f*fade));}
 }
 void PushPlayers(Ring ring,float radius,float t){
  // Only the car this client owns is moved. The test uses horizontal distance inside the band the
  // front swept this frame, widened by 1.5 either side and capped at shockRadius. The shove fades
  // from shockForce to about .18 of it: with 20 at t=.5 it is about 11.8. It is applied as a
  // velocity change, so mass does not matter, and a driver at the exact centre is sent along
  // forward.
  foreach(var player in GameManager.Players){ if(!player||!player.IsOwner||player.isDead.Value||player.finishedRace.Value||!player.controller||!player.controller.sphereRigidbody)continue; var id=player.playerIndex.Value; if(affectedPlayers.Contains(id))continue; var body=player.controller.sphereRigidbody; var away=body.position-transform.position; var distance=new Vector2(away.x,away.z).magnitude; if(distance>radius+1.5f||distance<ring.lastRadius-1.5f||distance>shockRadius)continue; affectedPlayers.Add(id); var direction=new Vector3(away.x,0,away.z).normalized; if(direction.sqrMagnitude<.001f)direction=Vector3.forward; var shove=Mathf.Lerp(shockForce,shockForce*.18f/1.02f,t); if(shove>0)body.AddForce((direction+Vector3.up*.22f)*shove,ForceMode.VelocityChange); }
 }
 void OnDestroy(){ foreach(var material in materials) if(material)Destroy(material);} 
}
}
