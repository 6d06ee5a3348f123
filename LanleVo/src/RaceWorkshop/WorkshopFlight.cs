/*
 * Gives racers allowed to fly a per-player budget of mid-air flaps, glide physics and animated
 * wing models, all keyed by player index. BeforeJump rewrites the jump counters passed by ref
 * while flaps remain. AfterAirJump spends a flap, lifts the body and sends a "flightflap" packet,
 * which other clients turn into a wing pulse through OnRemoteFlap. FixedUpdate pushes only locally
 * owned airborne cars. Update builds, animates and removes wings for every eligible player. Flap
 * counts, pulse end times and visuals are always dropped together, so one player's state never
 * half-survives.
 */
using System.Collections.Generic;
using UnityEngine;
using Player;
namespace LanleVo.RaceWorkshop{public sealed class WorkshopFlight:MonoBehaviour{const float FlapDuration=.28f,BaseFlapLift=5.5f,MaxUpwardSpeed=19;WorkshopPlugin plugin;readonly Dictionary<int,Wings> visuals=new Dictionary<int,Wings>();readonly Dictionary<int,float> flapUntil=new Dictionary<int,float>();readonly Dictionary<int,int>remainingFlaps=new Dictionary<int,int>();readonly List<int>cleanup=new List<int>();int MaxFlaps=>plugin && plugin.Settings!=null?plugin.Settings["FlightFlaps"]:3;float FlapLift=>BaseFlapLift*(plugin && plugin.Settings!=null?plugin.Settings["FlightFlapPower"]:100)/100f;
 /// <summary>
 /// The setting is a percentage: 100 gives 1.0 and 150 gives 1.5; it defaults to 100 when the
 /// plugin or its settings are absent.
 /// </summary>
 float GlideMultiplier=>(plugin && plugin.Settings!=null?plugin.Settings["FlightGlidePower"]:100)/100f;
 /// <summary>
 /// Holds maxAirJumps and jumpPhase as they were before BeforeJump overwrote them; active is set
 /// only when that overwrite happened.
 /// </summary>
 internal struct JumpPatchState{internal bool active;internal int maxAirJumps,jumpPhase;}
 /// <summary>
 /// Acts only for the owning, eligible player. On the ground it refills flaps and leaves the
 /// counters alone. In the air the stored count is first clamped to MaxFlaps, so a lowered setting
 /// applies at once, and a count of zero leaves the counters alone; a missing entry counts as
 /// having flaps. Otherwise the originals are saved and the allowance is raised to at least two air
 /// jumps.
 /// </summary>
 internal void BeforeJump(SphereCarController car,ref int maxAirJumps,ref int jumpPhase,ref JumpPatchState state){if(!car || !car.player || !car.player.IsOwner || !Eligible(plugin,car.player))return;int id=car.player.playerIndex.Value;if(car.OnGround){remainingFlaps[id]=MaxFlaps;return;}if(remainingFlaps.TryGetValue(id,out int r)&&(remainingFlaps[id]=Mathf.Min(r,MaxFlaps))<=0)return;state.active=true;state.maxAirJumps=maxAirJumps;state.jumpPhase=jumpPhase;maxAirJumps=Mathf.Max(2,maxAirJumps);jumpPhase=1;}
 /// <summary>
 /// A missing count is treated as full, so with MaxFlaps 3 the first flap leaves 2; the count never
 /// drops below 0. Downward speed is zeroed before lift is added, so a flap always stops a fall:
 /// with FlapLift 5.5, v.y -8 becomes 5.5 and v.y 16 becomes min(19, 21.5) = 19.
 /// </summary>
 internal void AfterAirJump(SphereCarController car){if(!car || !car.player || !car.player.IsOwner || !Eligible(plugin,car.player))return;var body=car.sphereRigidbody;if(!body)return;int id=car.player.playerIndex.Value;int have=remainingFlaps.TryGetValue(id,out var r)?r:MaxFlaps;remainingFlaps[id]=Mathf.Max(0,Mathf.Min(have,MaxFlaps)-1);Vector3 v=body.velocity;if(v.y<MaxUpwardSpeed)v.y=Mathf.Min(MaxUpwardSpeed,Mathf.Max(0,v.y)+FlapLift);body.velocity=v;Pulse(car.player.playerIndex.Value);plugin.Request(new WorkshopPacket{kind="flightflap",player=car.player.playerIndex.Value});}
 /// <summary>
 /// The owner is skipped because AfterAirJump already started its pulse locally; Pulse only stores
 /// an end time, which Update turns into a wing angle.
 /// </summary>
 internal void OnRemoteFlap(int playerId){var p=WorkshopPlugin.Player(playerId);if(!p || p.IsOwner || !Eligible(plugin,p))return;Pulse(playerId);} void Pulse(int playerId){flapUntil[playerId]=Time.time+FlapDuration;}
 /// <summary>
 /// Every entry point checks Eligible, so a dead, finished or ModifierImmunity-suppressed player,
 /// or one outside a race, gets neither physics nor wings.
 /// </summary>
 void Awake(){plugin=GetComponent<WorkshopPlugin>();} static bool Eligible(WorkshopPlugin p,PlayerData player)=>p && player && p.Rules.CanFly(player.playerIndex.Value) && p.Racing && !player.isDead.Value && !player.finishedRace.Value && player.controller && player.controller.sphereRigidbody && !CyvoLio.Expanded.ModifierImmunity.IsSuppressed(player);
void Update(){
 // Without the game or plugin, all wings, pulses and flap counts are cleared.
 if(!plugin || !Game.GameManager.instance || Game.GameManager.Players==null){EndRaceVisuals("game unavailable");return;}
 if(!plugin.Racing || !plugin.Rules.active){EndRaceVisuals("round inactive locally");return;}
 // Starts with every player who has wings; eligible players are struck off in the loop, and
 // whoever remains is torn down afterwards.
 cleanup.Clear();foreach(int id in visuals.Keys)cleanup.Add(id);
 foreach(var p in Game.GameManager.Players){
  if(!p || !Eligible(plugin,p))continue;int id=p.playerIndex.Value;cleanup.Remove(id);var car=p.controller;if(p.IsOwner&&car.OnGround)remainingFlaps[id]=MaxFlaps;
  // Wings are rebuilt when missing, when the player's controller is a different object, or when
  // the root was destroyed elsewhere.
  if(!visuals.TryGetValue(id,out var v)||v.car!=car||!v.root){if(v!=null&&v.root)Destroy(v.root);v=Make(car);visuals[id]=v;}
  // Deployment moves toward 1 in the air and 0 on the ground at 3.2 per second, so fully opening
  // takes about 0.31 s.
  float target=car.OnGround?0f:1f;v.deployment=Mathf.MoveTowards(v.deployment,target,Time.deltaTime*3.2f);
  // Pulse progress falls from 1 at the flap to 0 after FlapDuration; 0.14 s after a flap it is
  // 0.5.
  float pulseProgress=flapUntil.TryGetValue(id,out float until)?Mathf.Clamp01((until-Time.time)/FlapDuration):0f;
  // Folded wings sit at 75 degrees and deployed wings at 0, and a pulse adds up to 32 degrees. For
  // example, deployment 1 with pulse 0.5 gives 16 degrees, mirrored between the two sides.
  float angle=75f*(1f-v.deployment)+32f*pulseProgress;v.left.localRotation=Quaternion.Euler(0,0,-angle);v.right.localRotation=Quaternion.Euler(0,0,angle);
 }
 // Players who are no longer eligible lose their visuals, pulse and flap count.
 foreach(int id in cleanup){if(visuals.TryGetValue(id,out var v)){if(v.root)Destroy(v.root);visuals.Remove(id);}flapUntil.Remove(id);remainingFlaps.Remove(id);}
}
void FixedUpdate(){
 if(!plugin || !plugin.Rules.active || !plugin.Racing || !Game.GameManager.instance || Game.GameManager.Players==null)return;
 foreach(var p in Game.GameManager.Players){
  if(!p || !p.IsOwner || !Eligible(plugin,p))continue;var car=p.controller;if(car.OnGround)continue;
  // Only forward motion counts, so reversing gives 0.
  var body=car.sphereRigidbody;Vector3 velocity=body.velocity;Vector3 forward=car.car.forward;float horizontal=Mathf.Max(0,Vector3.Dot(velocity,forward));
  // Efficiency ramps from 0 at forward speed 6 to 1 at speed 28; at 17 it is 0.5. Below speed 6
  // there is no glide at all.
  float efficiency=Mathf.Clamp01((horizontal-6f)/22f);if(efficiency<=0)continue;
  float pitch=Mathf.Clamp(Vector3.Dot(forward,Vector3.up),-.7f,.7f);
  // Base lift runs from 4.5 to 18. The pitch factor is held between 0.6 and 1.4, so nose-up lifts
  // more. For example, efficiency 0.5 at level pitch gives 11.25 times GlideMultiplier.
  float lift=(4.5f+13.5f*efficiency)*Mathf.Clamp(1f+pitch*.6f,.6f,1.4f)*GlideMultiplier;
  // Lift fades while climbing: at v.y 13.5 it is halved, and at 17 or above it is zero.
  if(velocity.y>10)lift*=Mathf.Clamp01((17f-velocity.y)/7f);
  body.AddForce(Vector3.up*lift,ForceMode.Acceleration);
  // Drag grows with the square of speed, giving 0.8 at speed 20; nose-up pitch adds up to 1.82
  // more.
  float drag=.002f*horizontal*horizontal+Mathf.Max(0,pitch)*2.6f;
  body.AddForce(-forward*drag,ForceMode.Acceleration);
  // A nose-down pitch below -0.08 pushes the car forward; at pitch -0.5 the push is 1.9.
  if(pitch<-.08f)body.AddForce(forward*(-pitch*3.8f),ForceMode.Acceleration);
 }
}
/// <summary>
/// A dash in the air adds an instant upward velocity change of 2.25; ground dashes are untouched.
/// </summary>
internal void OnDash(SphereCarController car){if(!plugin||!car||!car.player||!car.player.IsOwner||!Eligible(plugin,car.player)||car.OnGround)return;car.sphereRigidbody.AddForce(Vector3.up*2.25f,ForceMode.VelocityChange);}
/// <summary>
/// Records which controller the wings were built for, so a replaced controller triggers a rebuild;
/// deployment runs from 0 (folded) to 1 (open).
/// </summary>
sealed class Wings{internal SphereCarController car;internal GameObject root;internal Transform left,right;internal float deployment;}
/// <summary>
/// The root is parented to the car transform in local space. Its height and span scale with the
/// sphere radius, with floors of 0.28 and 0.8, and the wings start folded at 75 degrees to match
/// deployment 0.
/// </summary>
static Wings Make(SphereCarController car){var w=new Wings{car=car};w.root=new GameObject("Energy Drink glider - visual only");w.root.transform.SetParent(car.car,false);w.root.transform.localPosition=new Vector3(0,Mathf.Max(.28f,car.SphereRadius*.55f),-.15f);float span=Mathf.Max(.8f,car.SphereRadius*.9f);
 WorkshopVisual.Shape(PrimitiveType.Cube,"Wing brace",new Color(.15f,.18f,.22f),new Vector3(span*.8f,.09f,.23f)).transform.SetParent(w.root.transform,false);
 w.left=Panel(w.root.transform,"Left wing",-1,span);w.right=Panel(w.root.transform,"Right wing",1,span);w.left.localRotation=Quaternion.Euler(0,0,-75);w.right.localRotation=Quaternion.Euler(0,0,75);return w;}
/// <summary>
/// Returns a pivot offset to the brace edge, so rotating the pivot hinges the panel and tip
/// together. Side -1 builds outward to the left and side 1 to the right.
/// </summary>
static Transform Panel(Transform root,string name,float side,float span){var pivot=new GameObject(name+" pivot").transform;pivot.SetParent(root,false);pivot.localPosition=new Vector3(side*span*.32f,0,0);var panel=WorkshopVisual.Shape(PrimitiveType.Cube,name,new Color(.92f,.96f,1f),new Vector3(span*1.05f,.1f,span*.62f));panel.transform.SetParent(pivot,false);panel.transform.localPosition=new Vector3(side*span*.52f,0,0);var tip=WorkshopVisual.Shape(PrimitiveType.Cube,"Wing tip",new Color(.1f,.78f,.94f),new Vector3(span*.2f,.12f,span*.62f));tip.transform.SetParent(pivot,false);tip.transform.localPosition=new Vector3(side*span*.99f,0,0);return pivot;}
/// <summary>
/// Logs only when there were wings to remove, then clears all state.
/// </summary>
internal void EndRaceVisuals(string reason){if(visuals.Count>0 && plugin)plugin.Note("Energy Drink: cleared "+visuals.Count+" local wing visual(s) ("+reason+", "+(plugin.Host?"host":"client")+").");Clear();}
/// <summary>
/// ClearPersonalFlight drops one player's state the same way the Update cleanup loop does.
/// OnDestroy clears everything, so no wing objects outlive this component.
/// </summary>
internal void ClearPersonalFlight(int id){if(visuals.TryGetValue(id,out var v)){if(v.root)Destroy(v.root);visuals.Remove(id);}flapUntil.Remove(id);remainingFlaps.Remove(id);}void Clear(){foreach(var v in visuals.Values)if(v.root)Destroy(v.root);visuals.Clear();flapUntil.Clear();remainingFlaps.Clear();}void OnDestroy()=>Clear();}
/// <summary>
/// The game's jump: BeforeJump lets an airborne flyer jump again while flaps remain; the game's own
/// counters come back after it, and AfterAirJump spends the flap.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(SphereCarController),"Jump")]
static class WorkshopFlightJumpPatch{
 [HarmonyLib.HarmonyPrefix]static void Prefix(SphereCarController __instance,ref int ___maxAirJumps,ref int ___jumpPhase,out WorkshopFlight.JumpPatchState __state){__state=default;var p=WorkshopPlugin.Instance;if(p&&p.Flight)p.Flight.BeforeJump(__instance,ref ___maxAirJumps,ref ___jumpPhase,ref __state);}
 [HarmonyLib.HarmonyPostfix]static void Postfix(SphereCarController __instance,ref int ___maxAirJumps,ref int ___jumpPhase,WorkshopFlight.JumpPatchState __state){if(!__state.active)return;___maxAirJumps=__state.maxAirJumps;___jumpPhase=__state.jumpPhase;WorkshopPlugin.Instance.Flight.AfterAirJump(__instance);}
}}
