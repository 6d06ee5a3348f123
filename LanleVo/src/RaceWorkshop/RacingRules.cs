/*
 * Turns a driver's collisions into impact reports for the host. On the owning client during an
 * active race, the sensor decides whether it hit another driver or a trap. It measures impact
 * speed along each qualifying contact normal and sends an impact request when the fastest speed
 * reaches 2.
 */
using Game;
using Obstacles;
using UnityEngine;

namespace LanleVo.RaceWorkshop {
/// <summary>Decides which collisions of a driver count as an impact worth
/// reporting to the host.</summary>
internal static class WorkshopCargoImpact {
 /// <summary>A placed obstacle that counts as a trap: any built-in obstacle, or a
 /// workshop one-way, flipper, traffic light or revolving door.</summary>
 internal static bool IsTrap(Obstacle obstacle)=>obstacle&&!obstacle.Destroyed&&obstacle.state==Obstacle.ObstacleState.PLACED_BY_PLAYER&&(!obstacle.GetComponent<WorkshopObject>()||obstacle.GetComponent<WorkshopObject>().kind==4||obstacle.GetComponent<WorkshopObject>().kind==9||obstacle.GetComponent<WorkshopObject>().kind==12||obstacle.GetComponent<WorkshopObject>().kind==13);
 /// <summary>A body contact is only relevant if it is another driver or a steep
 /// trap surface that is not a cargo support.</summary>
 internal static bool IsRelevantContact(bool playerCollision,bool trapCollision,bool supportingSurface,float normalY)=>playerCollision||(trapCollision&&!supportingSurface&&!float.IsNaN(normalY)&&normalY<.35f);
}
/// <summary>Attached to imported cars: reports only a hard impact along the contact
/// normals, not settling or resting contacts.</summary>
public sealed class WorkshopImpactSensor : MonoBehaviour {
 /// <summary>
 /// Must be assigned after the component is added; while it is null, every collision is ignored.
 /// </summary>
 internal Player.PlayerData player;
 void OnCollisionEnter(Collision collision) {
  var plugin=WorkshopPlugin.Instance; if(!plugin||!player||!player.IsOwner||!plugin.Rules.active||!plugin.Racing||collision.contactCount==0)return;
  // The player's own car parts are excluded because playerInfos must differ from player. A trap is
  // checked only when the contact is not another driver.
  var other=collision.collider; var opponent=other.GetComponentInParent<Player.PlayerNetworking>(); bool player_=opponent&&opponent.playerInfos&&opponent.playerInfos!=player; var trap=!player_&&WorkshopCargoImpact.IsTrap(other.GetComponentInParent<Obstacle>()); if(!player_&&!trap)return;
  bool supportingSurface=other.GetComponentInParent<WorkshopCargoSupport>()!=null; float relative=0;
  // Speed is the absolute part of the relative velocity along each normal, maximised over the
  // relevant contacts: (0,0,-8) against normal (0,0,1) gives 8. For traps, contacts whose normal y
  // is .35 or more are skipped.
  for(int contact=0;contact<collision.contactCount;contact++){var point=collision.GetContact(contact); if(WorkshopCargoImpact.IsRelevantContact(player_,trap,supportingSurface,point.normal.y))relative=Mathf.Max(relative,Mathf.Abs(Vector3.Dot(collision.relativeVelocity,point.normal)));}
  // These speeds are sustained and physical (usually many m/s), unlike normal
  // resting contacts; ordinary driving after a drop is left undisturbed.
  if(relative>=2)plugin.Request(new WorkshopPacket{kind="impact",player=player.playerIndex.Value,other=player_?opponent.playerInfos.playerIndex.Value:-1,objectId=trap?other.GetComponentInParent<Obstacle>().NetworkObjectId:0,number=relative});
 }
}
}
