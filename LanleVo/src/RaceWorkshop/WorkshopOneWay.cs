/*
 * Makes a placed obstacle into a barrier that cars may pass only from its local -z side toward +z.
 * For each locally owned car it records which side the car is on. It switches physics collision
 * with the barrier's box off for cars on the -z side and on for the rest. A car that still crosses
 * back is pushed out. A Harmony patch uses the same side record to hide the box from the car's
 * sweep test.
 */
using System.Collections.Generic; using UnityEngine; using Player; namespace LanleVo.RaceWorkshop { 
public sealed class WorkshopOneWay:MonoBehaviour{WorkshopObject owner;WorkshopSolid solid;readonly Dictionary<int,bool>allowed=new Dictionary<int,bool>();readonly Dictionary<int,Vector3>previous=new Dictionary<int,Vector3>();internal static readonly List<WorkshopOneWay>All=new List<WorkshopOneWay>();
/// <summary>
/// The green arrow sits on the -z side pointing forward and the red arrow sits on the +z side
/// pointing back, marking the allowed direction.
/// </summary>
internal void Init(WorkshopObject obj){owner=obj;All.Add(this);var barrier=WorkshopVisual.Shape(PrimitiveType.Cube,"One-way barrier",new Color(.9f,.3f,.2f,.5f),new Vector3(5,3,.8f));barrier.transform.SetParent(transform,false);barrier.transform.localPosition=Vector3.up*1.5f;solid=WorkshopSolid.Create("One-way barrier physics",new Vector3(5,3,.8f));WorkshopObject.Arrow(transform,new Vector3(0,.3f,-1.5f),new Color(.15f,1,.35f),false);WorkshopObject.Arrow(transform,new Vector3(0,.3f,1.5f),new Color(1,.1f,.1f),true);}
/// <summary>
/// A car's side flips only once its centre is more than radius+.5 past the barrier plane; inside
/// that band it keeps its last side. If a car on the +z side crosses toward -z, it is put back at z
/// = radius+.41 and loses its velocity toward -z. With radius .5, old z 1.2 and new z -.3, t =
/// (1.2-.9)/1.5 = .2, and z is set to .91.
/// </summary>
void FixedUpdate(){var plugin=WorkshopPlugin.Instance;if(!plugin||!owner||solid==null)return;bool active=owner.Placed&&!owner.obstacle.IsCurrentlyBeingPlaced&&!plugin.Relocate.Reserved(owner.obstacle);solid.Sync(transform.TransformPoint(Vector3.up*1.5f),transform.rotation,active);if(!active||!Game.GameManager.instance){allowed.Clear();previous.Clear();return;}foreach(var data in Game.GameManager.Players){if(!data||!data.IsOwner||!data.controller||!data.controller.sphereCollider||data.isDead.Value)continue;var car=data.controller;int id=data.playerIndex.Value;float radius=car.SphereRadius;var local=transform.InverseTransformPoint(car.sphereRigidbody.position);bool front;if(!allowed.TryGetValue(id,out front))front=local.z<0;Vector3 old;if(previous.TryGetValue(id,out old)&&!front&&WorkshopBarrierRules.BlockedCrossing(old.x,old.y,old.z,local.x,local.y,local.z,radius)){float t=(old.z-radius-.4f)/(old.z-local.z);var corrected=Vector3.Lerp(old,local,Mathf.Clamp01(t));corrected.z=radius+.41f;car.sphereRigidbody.position=transform.TransformPoint(corrected);var velocity=car.sphereRigidbody.velocity;var forward=Vector3.Dot(velocity,transform.forward);if(forward<0)car.sphereRigidbody.velocity=velocity-transform.forward*forward;local=corrected;}if(local.z<-radius-.5f)front=true;else if(local.z>radius+.5f)front=false;Physics.IgnoreCollision(solid.box,car.sphereCollider,front);allowed[id]=front;previous[id]=local;}}
// Return only the current driver's permitted collider so the sweep is not a
// second way to reverse through an otherwise one-way barrier.
internal Collider AllowSweep(SphereCarController car)
{
    // No collider is returned when the box is missing or disabled, or when the car has no player.
    if (solid == null || !solid.box || !solid.box.enabled || !car.player) return null;
    // With no recorded side, the car counts as on the -z side when its local z is below zero,
    // matching FixedUpdate's initial rule.
    bool front; if (!allowed.TryGetValue(car.player.playerIndex.Value, out front)) front = transform.InverseTransformPoint(car.sphereRigidbody.position).z < 0;
    return front ? (Collider)solid.box : null;
}
/// <summary>
/// Disabling clears per-car state, so every car's side is recomputed from its position when the
/// barrier is next active.
/// </summary>
void OnDisable(){if(solid!=null&&solid.box)solid.box.enabled=false;previous.Clear();allowed.Clear();}void OnDestroy(){All.Remove(this);if(solid!=null)solid.Dispose();}}
[HarmonyLib.HarmonyPatch(typeof(SphereCarController),"SweepTest")]
internal static class WorkshopOneWaySweepPatch
{
    /// <summary>
    /// Disables the box of each barrier this car may pass before SweepTest runs, and keeps the list
    /// so the finalizer can restore them.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]static void Prefix(SphereCarController __instance,out System.Collections.Generic.List<Collider>__state){__state=new System.Collections.Generic.List<Collider>();foreach(var barrier in WorkshopOneWay.All){if(!barrier)continue;var allowed=barrier.AllowSweep(__instance);if(allowed){__state.Add(allowed);allowed.enabled=false;}}}
    /// <summary>
    /// As a finalizer, it runs even when SweepTest throws, so boxes disabled by the prefix are
    /// always re-enabled.
    /// </summary>
    [HarmonyLib.HarmonyFinalizer]static void Finalizer(System.Collections.Generic.List<Collider>__state){if(__state!=null)foreach(var collider in __state)if(collider)collider.enabled=true;}
}
}
