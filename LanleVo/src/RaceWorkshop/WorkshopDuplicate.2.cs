/*
 * Duplicates a group of placed obstacles in move mode, within a count limit and without splitting
 * linked pairs. Select orders nearby objects by distance from the tool, filters them through
 * Eligible, and lets WorkshopDuplicateRules.Select pick ids so a partnered object comes only with
 * its partner. Commit, on the host, checks every item before spawning anything. It then spawns
 * transformed copies, relinks depot and portal pairs between the copies and broadcasts their
 * poses.
 */
namespace LanleVo.RaceWorkshop;
using CyvoLio.ExtendedCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Obstacles;
using UnityEngine;
// Bounded move-mode duplicate.
public static class WorkshopDuplicateRules {
    /// <summary>
    /// Picks greedily in candidate order; partner returns 0 when there is none. A partnered id
    /// counts only if its partner is eligible and points back, and the two go in together or not at
    /// all. For example, with limit 3, candidates A↔B, C, D yield A, B, C.
    /// </summary>
    public static ulong[] Select(IEnumerable<ulong> candidates,Func<ulong,bool> eligible,Func<ulong,ulong> partner,int limit){
        var output=new List<ulong>();var used=new HashSet<ulong>();if(candidates==null||limit<1)return output.ToArray();
        foreach(var id in candidates) { if(used.Contains(id)||!eligible(id))continue; ulong other=partner(id);
            if(other!=id&&(other==0||eligible(other)&&partner(other)==id)) { int count=1+(other!=0&&!used.Contains(other)?1:0);
                if(output.Count+count<=limit){output.Add(id);used.Add(id);if(count==2){output.Add(other);used.Add(other);}}}}
        return output.ToArray(); }
}
internal static class WorkshopDuplicate {
    private static bool Eligible(WorkshopPlugin p,Obstacle tool,Obstacle obj,Func<Obstacle,bool> reserved) {
        // Rejects the tool itself, deletion tools, objects not in the placed-by-player state, and
        // reserved, destroyed or temporary objects.
        if(!obj||obj==tool||obj is ObstacleDelete||obj.state!=Obstacle.ObstacleState.PLACED_BY_PLAYER||obj.Destroyed||reserved(obj)||WorkshopRelocate.IsTemporary(obj))return false;
        if(p.Settings["DuplicateOthers"]==0&&obj.playerInfosIndex.Value!=tool.playerInfosIndex.Value)return false;
        var description=obj.description?p.Description((string)obj.description.id):null;
        if(!description||!description.prefab||description.type==ObstacleType.RunQualifier)return false;
        int forced=-918000-obj.affixIndex.Value;
        // Objects whose affix index is -918000, -918001 or -918010 qualify only when they have a
        // partner.
        if(forced==0||forced==1||forced==10){ulong partner=Partner(p,obj.NetworkObjectId); if(partner==0)return false;}
        return true; }
    /// <summary>
    /// Portal pairs take precedence over depot routes. Returns the other end, or 0.
    /// </summary>
    private static ulong Partner(WorkshopPlugin p,ulong id){var portal=p.Portals.Pair(id);return portal==null?p.Depots.Partner(id):portal.a!=id?portal.a:portal.b;}
    internal static Obstacle[] Select(WorkshopPlugin p,Obstacle tool,IEnumerable<Obstacle> neighbours,Func<Obstacle,bool> reserved) { return WorkshopDuplicateRules.Select(
        neighbours.Where(o=>o).OrderBy(o=>Vector3.Distance(tool.transform.position,o.transform.position)).Select(o=>o.NetworkObjectId),
        id=>Eligible(p,tool,WorkshopRelocate.Obstacle(id),reserved),id=>Partner(p,id),p.Settings["DuplicateCount"]).Select(WorkshopRelocate.Obstacle).ToArray();}
    /// <summary>
    /// Host only. The group must be a duplicate, non-empty, within DuplicateCount, and owned by its
    /// player on the same client.
    /// </summary>
    internal static bool Commit(WorkshopPlugin p,MoveGroup group,out string error) { error="Could not duplicate this group; originals are unchanged. Try again or cancel.";
        if(!p.Host||!group.duplicate||group.items.Count==0||group.items.Count>p.Settings["DuplicateCount"])return false;
        var owner=WorkshopPlugin.Player(group.player);if(!owner||owner.OwnerClientId!=group.client)return false;
        var locals=new Dictionary<ulong,Obstacle>();
        // All checks run before any spawn, so returning false here creates nothing. Each item's
        // partner must also be in the group.
        foreach(var item in group.items){var real=WorkshopRelocate.Obstacle(item.id);
            if(!real||real.Destroyed||real is ObstacleDelete||!real.description||!p.Description((string)real.description.id)||!p.Description((string)real.description.id).prefab)return false;
            if(p.Settings["DuplicateOthers"]==0&&real.playerInfosIndex.Value!=group.player)return false;
            ulong partner=Partner(p,item.id);if(partner!=0&&!group.items.Any(i=>i.id==partner))return false;locals[item.id]=real;}
        var spawned=new List<Obstacle>();var copies=new Dictionary<ulong,ulong>();
        // Rotation change from the group's current rotation to its destination. For example, 90°
        // about Y with origin (0,0,0) and destination (10,0,0) moves an item at (1,0,0) to
        // (10,0,-1).
        var rotationChange=group.destinationRotation*Quaternion.Inverse(group.rotation);
        // Any exception deletes every copy spawned so far and returns false with the preset error.
        try { foreach(var item in group.items) { var real=locals[item.id];var desc=p.Description((string)real.description.id);
                var prefabScale=desc.prefab.transform.localScale;
                if(Mathf.Abs(prefabScale.x)<.0001f||Mathf.Abs(prefabScale.y)<.0001f||Mathf.Abs(prefabScale.z)<.0001f)throw new InvalidOperationException("Prefab has zero scale.");
                // Uses the same prefab-relative scale as the cargo pickup, but a near-zero prefab
                // axis aborts instead of being clamped.
                var scale=new Vector3(item.scale.x/prefabScale.x,item.scale.y/prefabScale.y,item.scale.z/prefabScale.z);
                var pos=group.destination+rotationChange*(item.position-group.origin);var rot=rotationChange*item.rotation;
                var spawn=desc.Spawn(owner,pos,rot,scale,true,real.affixIndex.Value);
                if(!spawn)throw new InvalidOperationException("Native spawn returned no object: "+desc.name);
                spawned.Add(spawn);copies[item.id]=spawn.NetworkObjectId;}
            // Links are made only after all copies exist, using the original-to-copy map.
            p.Depots.LinkCopies(copies);p.Portals.LinkCopies(copies);
            // Poses are broadcast with the item's world scale, not the prefab-relative one.
            foreach(var item in group.items)p.Emit(new WorkshopPacket{kind="relocatedpose",objectId=copies[item.id],position=group.destination+rotationChange*(item.position-group.origin),rotation=rotationChange*item.rotation,scale=item.scale});
            p.State();p.Note("Duplicate placed: player="+group.player+" copies="+spawned.Count);error=null;return true;}
        catch(Exception ex) { foreach(var obj in spawned)if(obj)ObstacleManager.Delete(obj);p.Note("Duplicate group rolled back: "+ex.Message);return false;}
    }
}
