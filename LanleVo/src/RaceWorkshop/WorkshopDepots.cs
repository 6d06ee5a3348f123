/*
 * Runs a two-step cargo placement: a placed tool first spawns a pickup, and when placed again it
 * becomes that pickup's delivery point. The pickup-to-delivery links are kept in a shared route
 * table. The host checks each placement in Placed, spawns objects and broadcasts packets. Every
 * peer applies those packets in Event, which fills drafts, routes and the per-frame control
 * schedule. Tick re-arms the tool for its second placement, drops stale drafts and removes routes
 * whose ends vanished. The Harmony prefix holds back the normal PlaceObstacle call for such tools
 * until Event's final commit sets committing.
 */
namespace LanleVo.RaceWorkshop;
using CyvoLio.ExtendedCore;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using Obstacles;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;

internal sealed class WorkshopDepots {
    private readonly WorkshopPlugin p;
    /// <summary>
    /// Maps pickup network id to delivery network id. Reverse lookups use FirstOrDefault, whose
    /// default key is 0, so an id of 0 cannot be told apart from no link.
    /// </summary>
    private readonly Dictionary<ulong, ulong> routes = new();
    /// <summary>
    /// Open placements keyed by the tool's network id. A depotstage packet creates each one and
    /// depotfinish removes it.
    /// </summary>
    private readonly Dictionary<ulong, DepotDraft> drafts = new();
    /// <summary>
    /// Tool ids waiting for Control, each with the earliest frame on which Tick may run it.
    /// </summary>
    private readonly Dictionary<ulong, int> control = new();
    /// <summary>
    /// Set only around the final PlaceObstacle call in Event, so the prefix lets that one call
    /// through.
    /// </summary>
    internal bool committing;
    internal WorkshopDepots(WorkshopPlugin plugin) { p = plugin; }
    private bool Placement => CoreGame.IsState(Game.GameManager.GameState.PlaceObstacles);
    internal bool Pending(Obstacle tool) => tool && drafts.ContainsKey(tool.NetworkObjectId);
    /// <summary>
    /// A tool also defers while it has an open draft, which keeps its second placement deferred
    /// after the first.
    /// </summary>
    internal bool Defers(Obstacle tool) => tool && (tool.affixIndex.Value == WorkshopObject.Tag ||
        Pending(tool));
    internal ulong Destination(ulong pickup) => routes.TryGetValue(pickup, out ulong destination) ? destination : 0;
    /// <summary>
    /// Looks the id up as a pickup first, then as a delivery, and returns 0 when it is in neither
    /// role.
    /// </summary>
    internal ulong Partner(ulong id) => routes.TryGetValue(id, out ulong target) ? target : routes.FirstOrDefault(x => x.Value == id).Key;
    /// <summary>
    /// Host only. For each route whose two ends both appear in the original-to-copy map, broadcasts
    /// the same link between the copies.
    /// </summary>
    internal void LinkCopies(Dictionary<ulong, ulong> copies) { if (!p.Host) return;
        foreach (var pair in routes.ToArray()) if (copies.TryGetValue(pair.Key, out ulong pickup) &&
            copies.TryGetValue(pair.Value, out ulong delivery))
            p.Emit(new WorkshopPacket { kind="depotpair", objectId=pickup, target=delivery }); }
    /// <summary>
    /// Host entry point for a deferred placement. It does nothing for scene loads, outside the
    /// placement phase, or when the tool is not its owner's current obstacle.
    /// </summary>
    internal void Placed(Obstacle tool, bool inScene) { if (!p.Host || inScene || !Placement || !Defers(tool) ||
        !tool.playerInfos || tool.playerInfos.currentObstacle != tool) return;
        var owner = tool.playerInfos;
        // First step: there is no draft yet, so a pickup is spawned at the tool's pose.
        if (!drafts.TryGetValue(tool.NetworkObjectId, out DepotDraft draft)) {
            var description = p.Description("bed8133d-50d9-43f9-a313-d5331e2727a6");
            if (!description || !description.prefab) { Invalid(tool, "Cargo template unavailable; try again."); return; }
            var toolScale = (Vector3)AccessTools.Field(typeof(Obstacle), "_placeScale").GetValue(tool);
            var modelScale = description.prefab.transform.localScale;
            // Divides the tool's placement scale by the prefab's own scale, never by less than
            // 0.001. For example, tool (2,2,2) over prefab (0.5,1,4) gives (4,2,0.5).
            var placeScale = new Vector3(toolScale.x / Mathf.Max(.001f, Mathf.Abs(modelScale.x)),
                toolScale.y / Mathf.Max(.001f, Mathf.Abs(modelScale.y)),
                toolScale.z / Mathf.Max(.001f, Mathf.Abs(modelScale.z)));
            try { var first = description.Spawn(owner, tool.transform.position, tool.transform.rotation, placeScale,
                true, WorkshopObject.Tag);
                if (!first) { Invalid(tool, "Could not create pickup; try again."); return; }
                p.Emit(new WorkshopPacket { kind="depotstage", objectId=tool.NetworkObjectId, target=first.NetworkObjectId,
                    player=owner.playerIndex.Value }); }
            catch (Exception ex) { p.Note("Cargo pickup spawn failed: "+ex.Message);
                Invalid(tool, "Cargo placement failed; try again."); }
            // Every outcome of the first step emits a packet whose handler schedules the tool to
            // be re-armed, so it stays unplaced.
            return; }
        // Second step: the tool becomes the delivery point, so its pickup must still exist.
        var pickup = WorkshopRelocate.Obstacle(draft.first);
        if (!pickup || pickup.Destroyed) { Cancel(draft); return; }
        // For example, with CargoRouteMin 10 a delivery 6 metres from its pickup is rejected and
        // the tool is re-armed.
        if (Vector3.Distance(pickup.transform.position,tool.transform.position)<p.Settings["CargoRouteMin"]) {
            Invalid(tool,"Place delivery at least "+p.Settings["CargoRouteMin"]+" metres from pickup."); return; }
        // The link is emitted before depotfinish, so peers have the route by the time the tool is
        // committed.
        p.Emit(new WorkshopPacket { kind="depotpair", objectId=draft.first, target=draft.tool });
        p.Emit(new WorkshopPacket { kind="depotfinish", objectId=draft.tool, player=draft.player, target=draft.client,
            position=tool.transform.position, rotation=tool.transform.rotation,
            scale=(Vector3)AccessTools.Field(typeof(Obstacle), "_placeScale").GetValue(tool) }); }
    private void Invalid(Obstacle tool,string text)=>p.Emit(new WorkshopPacket { kind="depotinvalid",
        objectId=tool.NetworkObjectId,player=tool.playerInfosIndex.Value,text=text });
    /// <summary>
    /// Tick runs Control once Time.frameCount reaches the stored frame, one frame after scheduling.
    /// </summary>
    private void Schedule(ulong id)=>control[id]=Time.frameCount+1;
    /// <summary>
    /// Turns a tool into a delivery point. Only the host writes the affix value; each peer sets the
    /// second card and visual kind 1.
    /// </summary>
    private void Delivery(Obstacle tool) { if (!tool) return; if(p.Host&&tool.affixIndex.Value!=-918001)
            tool.affixIndex.Value=-918001;
        tool.description=p.Cards[1];
        var visual=tool.GetComponent<WorkshopObject>(); if(visual&&visual.kind!=1) visual.SetDepotKind(1); }
    /// <summary>
    /// Puts a tool back into placing mode: off its tile, with a fresh hidden movement target at its
    /// current pose for both ease components to follow.
    /// </summary>
    private void Control(Obstacle tool) { if (!tool) return; Delivery(tool); ObstacleManager.RemoveFromTile(tool);
        var old = AccessTools.Field(typeof(Obstacle),"_invisibleTarget").GetValue(tool) as Transform;
        if(old)UnityEngine.Object.Destroy(old.gameObject); var target=new GameObject("Cargo delivery movement target").transform;
        target.SetPositionAndRotation(tool.transform.position,tool.transform.rotation);
        AccessTools.Field(typeof(Obstacle),"_invisibleTarget").SetValue(tool,target);
        tool.positionEase.target=target; tool.rotationEase.target=target;
        AccessTools.Method(typeof(Obstacle),"SetState").Invoke(tool,new object[]{tool.IsOwner?Obstacle.ObstacleState.PLACING_BY_PLAYER:Obstacle.ObstacleState.PLACING_BY_OTHER});
        tool.EnableInputs(); }
    /// <summary>
    /// A scheduled re-arm runs once its frame is reached, and only while the game is still in
    /// placement.
    /// </summary>
    internal void Tick() { foreach(var pair in control.ToArray()) if(Time.frameCount>=pair.Value) { control.Remove(pair.Key);
            var tool=WorkshopRelocate.Obstacle(pair.Key); if(tool&&Placement) Control(tool); }
        foreach(var draft in drafts.Values.ToArray()) { var player=WorkshopPlugin.Player(draft.player);
            var tool=WorkshopRelocate.Obstacle(draft.tool);
            // A draft is stale if placement ended, its player is gone or on another client, or the
            // tool vanished. The host cancels it for everyone; clients only forget it locally.
            if(!Placement||!player||player.OwnerClientId!=draft.client||!tool) { if(p.Host) Cancel(draft);
                else { drafts.Remove(draft.tool); control.Remove(draft.tool); } continue; }
            // A tool that reports placed while its draft is open is scheduled again, so it returns
            // to placing for the delivery step.
            Delivery(tool); if(tool.state==Obstacle.ObstacleState.PLACED_BY_PLAYER&&!control.ContainsKey(draft.tool))
                Schedule(draft.tool);
            // Backspace on the owning client asks the host to cancel, and CancelRequest then
            // checks the sender.
            if(player.IsOwner&&Keyboard.current!=null&&Keyboard.current.backspaceKey.wasPressedThisFrame)
                p.Request(new WorkshopPacket { kind="depotcancel",objectId=draft.tool,player=draft.player }); }
        // Host only: any route whose pickup or delivery is missing goes through Deleted, which
        // also removes the surviving end.
        if(!p.Host) return; foreach(var pair in routes.ToArray()) if(!WorkshopRelocate.Obstacle(pair.Key)||
            !WorkshopRelocate.Obstacle(pair.Value)) Deleted(!WorkshopRelocate.Obstacle(pair.Key)?pair.Key:pair.Value); }
    internal void CancelRequest(PlayerData player,WorkshopPacket packet) {
        // Only the draft's own player, on the same client, may cancel, and only during placement.
        if(Placement&&drafts.TryGetValue(packet.objectId,out var draft)&&draft.player==player.playerIndex.Value&&draft.client==player.OwnerClientId) Cancel(draft); }
    /// <summary>
    /// Peers are told first so the owner unbinds from the tool; then whichever of the two objects
    /// still exist are deleted.
    /// </summary>
    private void Cancel(DepotDraft draft) { if(!p.Host) return;
        p.Emit(new WorkshopPacket { kind="depotfinish",objectId=draft.tool,player=draft.player,target=draft.client,text="cancel" });
        var pickup=WorkshopRelocate.Obstacle(draft.first); var tool=WorkshopRelocate.Obstacle(draft.tool);
        if(pickup)ObstacleManager.Delete(pickup); if(tool)ObstacleManager.Delete(tool); }
    /// <summary>
    /// Refuses deletion only when the object is linked and its partner is reserved by relocation.
    /// </summary>
    internal bool CanDelete(Obstacle obj) { if(!p.Host||!obj)return true;
        var pair=routes.FirstOrDefault(x=>x.Key==obj.NetworkObjectId||x.Value==obj.NetworkObjectId); if(pair.Key==0)return true;
        var other=WorkshopRelocate.Obstacle(pair.Key==obj.NetworkObjectId?pair.Value:pair.Key); return !other||!p.Relocate.Reserved(other); }
    /// <summary>
    /// Deleting either end unlinks the route, deletes the other end and cancels any draft that used
    /// the id.
    /// </summary>
    internal void Deleted(ulong id) { if(!p.Host)return;
        var pair=routes.FirstOrDefault(x=>x.Key==id||x.Value==id);
        if(pair.Key!=0) { p.Emit(new WorkshopPacket { kind="depotunlink",objectId=pair.Key });
            var other=WorkshopRelocate.Obstacle(pair.Key==id?pair.Value:pair.Key); if(other)ObstacleManager.Delete(other); }
        foreach(var draft in drafts.Values.Where(d=>d.tool==id||d.first==id).ToArray()) Cancel(draft); }
    /// <summary>
    /// Writes routes as two parallel arrays, with pickups and their deliveries in matching order.
    /// </summary>
    internal void Snapshot(WorkshopPacket packet) { packet.depotPickup=routes.Keys.ToArray();
        packet.depotDelivery=packet.depotPickup.Select(x=>routes[x]).ToArray(); }
    /// <summary>
    /// Clients replace their whole route table and ignore missing or mismatched arrays.
    /// </summary>
    internal void Synchronize(WorkshopPacket packet) { if(p.Host||packet.depotPickup==null||packet.depotDelivery==null||packet.depotPickup.Length!=packet.depotDelivery.Length)return;
        routes.Clear(); for(int i=0;i<packet.depotPickup.Length;i++)routes[packet.depotPickup[i]]=packet.depotDelivery[i]; }
    internal void Event(WorkshopPacket packet) { switch(packet.kind) {
        // The owner's client id is stored so Tick can notice if the player changes client.
        case "depotstage": { var player=WorkshopPlugin.Player(packet.player);if(!player)return;
            drafts[packet.objectId]=new DepotDraft { tool=packet.objectId,first=packet.target,player=packet.player,client=player.OwnerClientId };
            Schedule(packet.objectId); if(player.IsOwner)WorkshopOverlay.Notice("Pickup placed. Now place its delivery point. Backspace cancels both."); break; }
        // A rejected placement re-arms the tool and shows the reason only to its owner.
        case "depotinvalid": Schedule(packet.objectId);var failed=WorkshopPlugin.Player(packet.player);if(failed&&failed.IsOwner)WorkshopOverlay.Notice(packet.text);break;
        case "depotpair": routes[packet.objectId]=packet.target;break;
        case "depotunlink": routes.Remove(packet.objectId);break;
        // On success each peer poses the tool from the packet and marks it placed; on cancel it
        // only drops the draft.
        case "depotfinish": { drafts.Remove(packet.objectId);control.Remove(packet.objectId);var player=WorkshopPlugin.Player(packet.player);
            var tool=WorkshopRelocate.Obstacle(packet.objectId); if (packet.text!="cancel"&&tool) { Delivery(tool); WorkshopRelocate.Pose(packet.objectId,packet.position,packet.rotation,packet.scale);
                AccessTools.Method(typeof(Obstacle),"SetState").Invoke(tool,new object[]{Obstacle.ObstacleState.PLACED_BY_PLAYER}); }
            // Only the owning client named in target commits. The finally clause clears committing
            // even if placement throws; with no tool left, it just marks placement done and
            // unbinds.
            if(player&&player.IsOwner&&player.OwnerClientId==packet.target) { committing=true;
                try { if(tool)player.PlaceObstacle(tool,false,false); else { player.placedObstacle.Value=true; player.UnBindFromObstacle(); } }
                finally { committing=false; } } break; } } }
    internal void Reset() { routes.Clear();drafts.Clear();control.Clear(); }
}
/// <summary>
/// Returning false skips the native PlaceObstacle for deferring tools. Scene placements, deletions,
/// Event's commit and a missing plugin instance all pass through.
/// </summary>
[HarmonyPatch(typeof(PlayerData),nameof(PlayerData.PlaceObstacle))]
internal static class WorkshopDepotPlayerPlacePatch {
    [HarmonyPrefix] private static bool Prefix(Obstacle obstacle,bool inScene,bool delete){var p=WorkshopPlugin.Instance;return !p||inScene||delete||p.Depots.committing||!p.Depots.Defers(obstacle);}
}
