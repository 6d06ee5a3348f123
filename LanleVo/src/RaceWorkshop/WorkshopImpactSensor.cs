/*
 * Turns a local player's car collisions during an active race into "impact" requests to the
 * workshop plugin. It classifies the struck collider as floor or not, ignores contacts that count
 * as landings, and reports the strongest remaining hit. Collisions involving another player carry
 * that player's index.
 */
using UnityEngine; using Player; namespace LanleVo.RaceWorkshop {
/// <summary>
/// Floor covers level tiles and floor-layer colliders that are not obstacles, cargo supports, and
/// workshop objects of kind 5, 9 or 10. Impact is the largest speed along a non-landing contact
/// normal, so a relative velocity of (0,0,-5) against normal (0,0,1) gives 5 and is sent, because
/// it reaches the threshold of 2.
/// </summary>
public sealed class WorkshopImpactSensor:MonoBehaviour{internal PlayerData player;void OnCollisionEnter(Collision collision){var plugin=WorkshopPlugin.Instance;if(!plugin||!player||!player.IsOwner||!plugin.Rules.active||!plugin.Racing||collision.contactCount==0)return;var other=collision.collider.GetComponentInParent<PlayerNetworking>();var hit=collision.collider;var obstacle=hit.GetComponentInParent<Obstacles.Obstacle>();var work=hit.GetComponentInParent<WorkshopObject>();bool floor=(!obstacle&&hit.GetComponentInParent<World.LevelTileObject>())||hit.GetComponentInParent<WorkshopCargoSupport>()||(work&&(work.kind==5||work.kind==9||work.kind==10))||(!obstacle&&(Game.GameManager.instance.floorLayer.value&(1<<hit.gameObject.layer))!=0);float impact=0;for(int i=0;i<collision.contactCount;i++){var contact=collision.GetContact(i);if(!WorkshopMath.IsLandingContact(other&&other.playerInfos,floor,Vector3.Dot(contact.normal,Vector3.up)))impact=Mathf.Max(impact,Mathf.Abs(Vector3.Dot(collision.relativeVelocity,contact.normal)));}if(impact>=2)plugin.Request(new WorkshopPacket{kind="impact",player=player.playerIndex.Value,other=other&&other.playerInfos?other.playerInfos.playerIndex.Value:-1,number=impact});}}
}
