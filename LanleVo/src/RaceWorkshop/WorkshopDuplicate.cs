/*
 * Chooses which placed obstacles near a tool can be duplicated and, on the host, spawns copies of
 * a moved group. Select orders neighbours by distance and hands the pairing and count rules to
 * WorkshopDuplicateRules. Commit revalidates the group, spawns every copy, links the copied pairs
 * and broadcasts their poses. If any step throws, it deletes the copies already spawned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obstacles;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.RaceWorkshop {
    internal static class WorkshopDuplicate {
        /// <summary>
        /// Portal pairing takes precedence; otherwise the depot partner is used. A result of 0
        /// means no partner.
        /// </summary>
        private static ulong Partner(WorkshopPlugin p,ulong id){ var k=p.Portals.Pair(id); return k==null?p.Depots.Partner(id):(k.a==id?k.b:k.a); }
        private static bool Eligible(WorkshopPlugin p,Obstacle tool,Obstacle obj,Func<Obstacle,bool> reserved){
            if(!obj||obj==tool||obj is ObstacleDelete||obj.state!=Obstacle.ObstacleState.Placed||obj.Destroyed||reserved(obj)||WorkshopRelocate.IsTemporary(obj))return false;
            if(p.Settings["DuplicateOthers"]==0&&obj.playerInfosIndex.Value!=tool.playerInfosIndex.Value)return false;
            var d=obj.description?p.Description((string)obj.description.id):null; if(d==null||d.prefab==null||d.type==ObstacleType.Delete)return false;
            // Affix indices -918000, -918001 and -918010 (k values 0, 1 and 10) are accepted only
            // when the object has a partner.
            var k=-918000-obj.affixIndex.Value; if((k==0||k==1||k==10)&&Partner(p,obj.NetworkObjectId)==0)return false; return true;
        }
        internal static Obstacle[] Select(WorkshopPlugin p,Obstacle tool,IEnumerable<Obstacle> neighbours,Func<Obstacle,bool> reserved){
            return WorkshopDuplicateRules.Select(neighbours.Where(o=>o).OrderBy(o=>Vector3.Distance(tool.transform.position,o.transform.position)).Select(o=>o.NetworkObjectId),
                id=>Eligible(p,tool,WorkshopRelocate.Obstacle(id),reserved),id=>Partner(p,id),p.Settings["DuplicateCount"]).Select(WorkshopRelocate.Obstacle).ToArray();
        }
        internal static bool Commit(WorkshopPlugin p,MoveGroup group,out string error){
            // error is preset so that every early return reports it; it becomes null only on
            // success.
            error="Could not duplicate this group; originals are unchanged. Try again or cancel."; if(!p.Host||!group.duplicate||group.items.Count==0||group.items.Count>p.Settings["DuplicateCount"])return false;
            var owner=WorkshopPlugin.Player(group.player); if(owner==null||owner.OwnerClientId!=group.client)return false;
            var source=new Dictionary<ulong,Obstacle>();
            foreach(var i in group.items){ var o=WorkshopRelocate.Obstacle(i.id); if(o==null||o.Destroyed||o is ObstacleDelete||o.description==null||p.Description((string)o.description.id)?.prefab==null)return false;
                if(p.Settings["DuplicateOthers"]==0&&o.playerInfosIndex.Value!=group.player)return false; var partner=Partner(p,i.id);
                // If a partner lies outside the group, its copy would be left unpaired, so the
                // whole group is refused.
                if(partner!=0&&!group.items.Any(v=>v.id==partner))return false; source[i.id]=o; }
            var copies=new List<Obstacle>(); var map=new Dictionary<ulong,ulong>(); var delta=group.destinationRotation*Quaternion.Inverse(group.rotation);
            try{
                foreach(var i in group.items){ var o=source[i.id]; var d=p.Description((string)o.description.id); var f=d.prefab.transform.localScale;
                    if(Mathf.Abs(f.x)<.0001f||Mathf.Abs(f.y)<.0001f||Mathf.Abs(f.z)<.0001f)throw new InvalidOperationException("Prefab has zero scale.");
                    // Scale is passed relative to the prefab's scale. For example, an item at
                    // (2,2,2) with a prefab at (.5,1,1) passes (4,2,2).
                    var scale=new Vector3(i.scale.x/f.x,i.scale.y/f.y,i.scale.z/f.z);
                    // delta turns each item's offset from the origin. With a 90 degree turn about
                    // y, an item 1 unit along +x lands 1 unit along -z from the destination.
                    var position=group.destination+delta*(i.position-group.origin); var rotation=delta*i.rotation;
                    var spawned=d.Spawn(owner,position,rotation,scale,true,o.affixIndex.Value);
                    if(spawned==null)throw new InvalidOperationException("Native spawn returned no object: "+d.name);
                    copies.Add(spawned); map[i.id]=spawned.NetworkObjectId;
                }
                // Linking runs only after every spawn has succeeded. map gives the copy for each
                // source id.
                p.Depots.LinkCopies(map); p.Portals.LinkCopies(map);
                foreach(var i in group.items)p.Emit(new WorkshopPacket{kind="relocatedpose",objectId=map[i.id],position=group.destination+delta*(i.position-group.origin),rotation=delta*i.rotation,scale=i.scale});
                p.State(); p.Note("Duplicate placed: player="+group.player.ToString()+" copies="+copies.Count.ToString()); error=null; return true;
            }catch(Exception ex){ foreach(var c in copies)if(c)ObstacleManager.Delete(c); p.Note("Duplicate group rolled back: "+ex.Message); return false; }
        }
    }
}
