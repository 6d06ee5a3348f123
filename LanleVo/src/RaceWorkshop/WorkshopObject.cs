/*
 * Builds and tracks the visuals of one workshop obstacle. Init records the obstacle and its kind
 * number and scales the shared visual. It then adds a behaviour for that kind, or builds a
 * depot-style pad with a post and label, and registers the object in the plugin's world list;
 * OnDestroy removes it from that list. Later depot conversions and mailbox checks go through the
 * same instance.
 */
using Game;
using System;
using System.Linq;
using Obstacles;
using UnityEngine;

namespace LanleVo.RaceWorkshop {
public sealed class WorkshopObject : MonoBehaviour {
 internal const int Tag=-918000, Temporary=-918099; internal int kind; internal Obstacle obstacle; internal WorkshopPadProgress progress; GameObject visual; TMPro.TMP_Text countdown; GameObject depotDecoration; WorkshopMailbox mailbox;
 /// <summary>
 /// Placed is true only for an existing, undestroyed obstacle in the Placed state. Area falls back
 /// to this transform when no visual is set.
 /// </summary>
 internal bool Placed=>obstacle&&!obstacle.Destroyed&&obstacle.state==Obstacle.ObstacleState.PLACED_BY_PLAYER; internal Transform Area=>visual?visual.transform:transform;
 /// <summary>
 /// The visual's scale is the inverse of the obstacle's world scale, taken as absolute and floored
 /// at .001, so (2,1,.5) gives (.5,1,2). The colour is used only by the pad branch. Kind 8 builds
 /// an upright hoop of 24 spheres with radius 2, centred 3 units up. Kinds not named here fall
 /// through to the pad branch.
 /// </summary>
 internal void Init(Obstacle obj,int card,GameObject sharedVisual){obstacle=obj;kind=card;visual=sharedVisual;var s=obj.transform.lossyScale;visual.transform.localScale=new Vector3(1/Mathf.Max(.001f,Mathf.Abs(s.x)),1/Mathf.Max(.001f,Mathf.Abs(s.y)),1/Mathf.Max(.001f,Mathf.Abs(s.z)));var color=kind==0?new Color(.9f,.6f,.2f):kind==1?new Color(.2f,1f,.4f):kind==2?new Color(.15f,.7f,1f):kind==3?new Color(.7f,.4f,1f):new Color(1f,.6f,.2f);if(kind==21||kind==22){visual.AddComponent<WorkshopDispenserView>().Init(this);}else if(kind==20){visual.AddComponent<WorkshopUfo>().Init(this);}else if(kind==14){visual.AddComponent<WorkshopNuke>().Init(this);}else if(kind==13){visual.AddComponent<WorkshopRevolvingDoor>().Init(this);}else if(kind==12){visual.AddComponent<WorkshopTrafficLight>().Init(this);}else if(kind==10){visual.AddComponent<WorkshopPortalPad>().Init(this);}else if(kind==9){visual.AddComponent<WorkshopFlipper>().Init(this);}else if(kind==4){visual.AddComponent<WorkshopOneWay>().Init(this);}else if(kind==5){visual.AddComponent<WorkshopDrawbridge>().Init(this);}else if(kind==8){for(int i=0;i<24;i++){float a=i*Mathf.PI*2/24;var ring=WorkshopVisual.Shape(PrimitiveType.Sphere,"Stunt hoop",new Color(1,.8f,.2f),Vector3.one*.35f);ring.transform.SetParent(visual.transform,false);ring.transform.localPosition=new Vector3(Mathf.Sin(a)*2,Mathf.Cos(a)*2+3,0);}}else{
   var pad=WorkshopVisual.Shape(PrimitiveType.Cylinder,"Depot pad",color,new Vector3(kind==3?5:3,.08f,kind==3?5:3));pad.transform.SetParent(visual.transform,false);if(kind==1)pad.transform.localPosition=Vector3.up*.9f;
   depotDecoration=new GameObject("Depot post and label"); depotDecoration.transform.SetParent(visual.transform,false);
   var post=WorkshopVisual.Shape(PrimitiveType.Cube,"Depot marker",color,new Vector3(.25f,2f,.25f)); post.transform.SetParent(depotDecoration.transform,false); post.transform.localPosition=new Vector3(-1.7f,1f,0f);
   var label=new GameObject("Depot label"); label.transform.SetParent(depotDecoration.transform,false); label.transform.localPosition=new Vector3(-1.7f,2.1f,0f);
   // Every kind other than 0, 1 and 2 is labelled PIT STOP.
   countdown=label.AddComponent<TMPro.TextMeshPro>(); countdown.fontSize=3;countdown.alignment=TMPro.TextAlignmentOptions.Center;countdown.rectTransform.sizeDelta=new Vector2(5,1.5f);countdown.text=kind==0?"PICKUP":kind==1?"DELIVERY":kind==2?"DASH":"PIT STOP";
   // Pickup and delivery depots hide their post and label.
   if(kind==0||kind==1)depotDecoration.SetActive(false);
   if(kind==1)mailbox=visual.AddComponent<WorkshopMailbox>();
  }
  // Only kinds 0 to 3 get pad progress, but every kind is registered in the world list.
  if(kind>=0&&kind<=3){ progress=visual.AddComponent<WorkshopPadProgress>(); progress.Init(this);} WorkshopPlugin.Instance.World.objects.Add(this);}
 // Converts an existing depot between Pickup and Delivery.
 internal void SetDepotKind(int value){kind=value;if(countdown)countdown.text=value==0?"PICKUP":"DELIVERY";if(depotDecoration)depotDecoration.SetActive(false);if(value==1&&!mailbox&&visual)mailbox=visual.AddComponent<WorkshopMailbox>();if(value==0&&mailbox){Destroy(mailbox);mailbox=null;}}
 internal bool InsideMailbox(Vector3 worldPosition)=>mailbox&&mailbox.Contains(worldPosition);
 internal void MailboxDelivered(){if(mailbox)mailbox.Delivered();}
 internal static void Arrow(Transform parent,Vector3 pos,Color color,bool reverse){var a=new GameObject("Direction arrow"); a.transform.SetParent(parent,false);a.transform.localPosition=pos;a.transform.localRotation=Quaternion.Euler(0,reverse?180:0,0);
  // Draws three strokes: a shaft along local z from -.5 to .5 and two head strokes that meet at
  // its tip. reverse turns the whole arrow 180° about Y.
  foreach(var pair in new[]{new[]{new Vector3(0,0,-.5f),new Vector3(0,0,.5f)},new[]{new Vector3(-.5f,0,0),new Vector3(0,0,.5f)},new[]{new Vector3(.5f,0,0),new Vector3(0,0,.5f)}})WorkshopVisual.Line(pair[0],pair[1],color,.14f).transform.SetParent(a.transform,false);
 }
 void OnDestroy(){ if(WorkshopPlugin.Instance) WorkshopPlugin.Instance.World.objects.Remove(this);}
}
}
