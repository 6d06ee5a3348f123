/*
 * Adds linked pairs of teleport pads to a race: a player places an entry pad, then an exit pad,
 * and during racing the host teleports cars that drive into an entry. Placement runs on the host:
 * Placed spawns the first pad and sends a stage packet, then pairs the pads and sends a finish
 * packet on the second placement. Event applies those packets, and Tick keeps drafts valid, hands
 * the tool back to its owner and checks each racer against every entry pad. A warp packet carries
 * the destination and rotation offset, and the owning client teleports its car. Snapshot and
 * Synchronize copy pairs and per-player warp versions to clients, and state tied to one round is
 * cleared whenever the rules epoch changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using CyvoLio.ExtendedCore;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using LanleVo.ChaosSystems;

namespace LanleVo.RaceWorkshop {
    internal sealed class WorkshopPortals {
        /// <summary>
        /// Tag is written as the affix index of spawned pads, and IsPortal compares against it.
        /// </summary>
        internal const int Kind=10; internal const int Tag=-918010;
        /// <summary>
        /// nextPair and nextWarp supply increasing pair and warp ids. tickAt holds host portal
        /// checks to one pass per 0.025 seconds of unscaled time.
        /// </summary>
        private readonly WorkshopPlugin p; private int nextPair,nextWarp; private float tickAt;
        /// <summary>
        /// Set only while the portalfinish branch runs the owner's PlaceObstacle call.
        /// </summary>
        internal bool committing;
        /// <summary>
        /// Maps pair id to pair. Link and Unlink keep it in step with links, which maps each pad's
        /// network id to its pair id.
        /// </summary>
        private readonly Dictionary<int,PortalPair> pairs=new Dictionary<int,PortalPair>();
        private readonly Dictionary<ulong,int> links=new Dictionary<ulong,int>();
        /// <summary>
        /// Keyed by the tool object that becomes the second pad. The draft's first field is the
        /// already spawned entry pad.
        /// </summary>
        private readonly Dictionary<ulong,PortalDraft> drafts=new Dictionary<ulong,PortalDraft>();
        /// <summary>
        /// Tool id mapped to the frame on which Control runs for it.
        /// </summary>
        private readonly Dictionary<ulong,int> control=new Dictionary<ulong,int>();
        /// <summary>
        /// Last sphere position per player index, used as the start of the movement segment tested
        /// against pads.
        /// </summary>
        private readonly Dictionary<int,Vector3> previous=new Dictionary<int,Vector3>();
        /// <summary>
        /// Id of the last warp each player took this round; clients receive it through Synchronize.
        /// </summary>
        private readonly Dictionary<int,int> versions=new Dictionary<int,int>();
        /// <summary>
        /// Unscaled time until which Guarding reports true for a player.
        /// </summary>
        private readonly Dictionary<int,float> guards=new Dictionary<int,float>();
        /// <summary>
        /// Rules epoch that the round state belongs to; -1 forces the next EnsureRound to reset.
        /// </summary>
        private int travelEpoch=-1;
        /// <summary>
        /// Players mid-warp, with their expected landing point and a deadline.
        /// </summary>
        private readonly Dictionary<int,PortalTransit> transit=new Dictionary<int,PortalTransit>();
        private readonly WorkshopFlipperEntries entries=new WorkshopFlipperEntries();
        private readonly WorkshopPortalLocks locks=new WorkshopPortalLocks();
        private readonly WorkshopPortalTokens tokens=new WorkshopPortalTokens();
        /// <summary>
        /// Shared overlap buffer. If a query fills all 64 slots, the spot counts as blocked,
        /// because colliders may have been cut off.
        /// </summary>
        private readonly Collider[] clearance=new Collider[64];
        internal WorkshopPortals(WorkshopPlugin plugin){ p=plugin; }
        /// <summary>
        /// RoundReset sets travelEpoch to -1, so the epoch must be stored after the reset, not
        /// before.
        /// </summary>
        private void EnsureRound(){ if(travelEpoch!=p.Rules.epoch){ RoundReset(); travelEpoch=p.Rules.epoch; } }
        /// <summary>
        /// Does anything only if the player was in transit. Clearing previous makes the next host
        /// check start a fresh segment, and a 0.2 second guard follows.
        /// </summary>
        internal void ConfirmFrame(int player){ if(transit.Remove(player)){ previous.Remove(player); guards[player]=Time.unscaledTime+.2f; p.World.ForgetPortalTravel(player); WorkshopCompatibility.PortalTravel(player); } }
        /// <summary>
        /// Runs EnsureRound first, so versions from an earlier round are dropped. Players who never
        /// warped this round read 0.
        /// </summary>
        internal int Version(int player){ EnsureRound(); int value; return versions.TryGetValue(player,out value) ? value : 0; }
        internal bool Guarding(int player){ float until; return guards.TryGetValue(player,out until) && Time.unscaledTime<until; }
        /// <summary>
        /// Adds a prefix to ChaosWorld.Remember. If that method is not found, nothing is patched.
        /// </summary>
        internal void InstallChaosGuard(Harmony harmony){ Type type=typeof(ChaosWorld); MethodInfo target=type==null ? null : AccessTools.Method(type,"Remember"); if(target!=null) harmony.Patch(target,prefix:new HarmonyMethod(AccessTools.Method(typeof(WorkshopPortalChaosGuard),"Prefix"))); }
        internal static bool IsPortal(Obstacle obj){ return obj && obj.affixIndex.Value==Tag; }
        private static WorkshopMath.Point Point(Vector3 v){ return new WorkshopMath.Point(v.x,v.y,v.z); }
        private bool Placement{ get{ return CoreGame.IsState(GameManager.GameState.PlaceObstacles); } }
        /// <summary>
        /// Returns null if the pad is unlinked or its pair id no longer has a pair.
        /// </summary>
        internal PortalPair Pair(ulong id){ int index; PortalPair pair; return links.TryGetValue(id,out index) && pairs.TryGetValue(index,out pair) ? pair : null; }
        private static WorkshopObject Pad(ulong id){ Obstacle obj=WorkshopRelocate.Obstacle(id); return obj ? obj.GetComponent<WorkshopObject>() : null; }
        /// <summary>
        /// Side a is the entry and side b the exit; for example, pair 3 with a equal to this id
        /// gives "PORTAL 3 ENTRY". A draft's tool reads "PLACE B", a draft's first pad reads "SET
        /// EXIT", and anything else reads "PLACE A".
        /// </summary>
        internal string Label(ulong id){ PortalPair pair=Pair(id); if(pair!=null) return "PORTAL "+pair.id+(pair.a==id ? " ENTRY" : " EXIT"); if(drafts.ContainsKey(id)) return "PLACE B"; if(drafts.Values.Any((PortalDraft d)=>d.first==id)) return "SET EXIT"; return "PLACE A"; }
        internal bool IsA(ulong id){ PortalPair pair=Pair(id); return pair==null || pair.a==id; }
        /// <summary>
        /// copies maps each original id to its copy id. A pair is linked again only when both ends
        /// were copied, and each new link gets a fresh pair id.
        /// </summary>
        internal void LinkCopies(Dictionary<ulong,ulong> copies){ if(!p.Host)return; foreach(PortalPair pair in pairs.Values.ToArray()){ ulong a,b; if(copies.TryGetValue(pair.a,out a)&&copies.TryGetValue(pair.b,out b)) p.Emit(new WorkshopPacket{kind="portalpair",id=++nextPair,objectId=a,target=b}); } }
        internal void Placed(Obstacle tool,bool inScene){
            // Runs only on the host, during the obstacle-placement phase, for an unpaired portal
            // tool that its player is still holding.
            if(!p.Host||inScene||!Placement||!IsPortal(tool)||Pair(tool.NetworkObjectId)!=null||!tool.playerInfos||tool.playerInfos.currentObstacle!=tool) return;
            PlayerData owner=tool.playerInfos; PortalDraft draft;
            // First placement: the tool has no draft yet. A native pad is spawned at the tool's
            // pose, and the draft itself is created when the portalstage packet is handled in
            // Event.
            if(!drafts.TryGetValue(tool.NetworkObjectId,out draft)){
                ObstacleDescription d=p.Description("bed8133d-50d9-43f9-a313-d5331e2727a6"); if(!d||!d.prefab){Invalid(tool,"Native portal template unavailable.");return;}
                // Divides the placement scale by the template prefab's scale on each axis, with
                // absolute values floored at 0.001 so nothing divides by zero. For example, a
                // placement scale of (2,1,2) over a native scale of (0.5,0.5,0.5) gives (4,2,4).
                Vector3 size=(Vector3)AccessTools.Field(typeof(Obstacle),"_placeScale").GetValue(tool),native=d.prefab.transform.localScale,scale=new Vector3(size.x/Mathf.Max(.001f,Mathf.Abs(native.x)),size.y/Mathf.Max(.001f,Mathf.Abs(native.y)),size.z/Mathf.Max(.001f,Mathf.Abs(native.z)));
                // Spawning with Tag makes the pad pass IsPortal. The stage packet names the tool
                // as objectId and the new pad as target.
                try{ Obstacle pad=d.Spawn(owner,tool.transform.position,tool.transform.rotation,scale,true,Tag); if(!pad){Invalid(tool,"Could not create the first portal pad.");return;} p.Emit(new WorkshopPacket{kind="portalstage",objectId=tool.NetworkObjectId,target=pad.NetworkObjectId,player=owner.playerIndex.Value}); }
                catch(Exception e){ p.Note("Portal first-pad spawn failed: "+e.Message); Invalid(tool,"Portal placement failed; try placing the first pad again."); }
                return;
            }
            // Second placement: if the entry pad has gone, the whole draft is cancelled.
            WorkshopObject first=Pad(draft.first); if(!first||first.obstacle.Destroyed){Cancel(draft);return;}
            if(!WorkshopPortalRules.Spaced(Point(first.Area.position),Point(tool.transform.position))){Invalid(tool,"Place the second portal at least 6 metres from the first.");return;}
            // The first pad becomes side a (entry) and the tool side b (exit).
            p.Emit(new WorkshopPacket{kind="portalpair",id=++nextPair,objectId=draft.first,target=draft.tool});
            // Carries the tool's final pose and placement scale so every peer poses it the same
            // way. target names the client that must commit the placement.
            p.Emit(new WorkshopPacket{kind="portalfinish",objectId=draft.tool,player=draft.player,target=draft.client,position=tool.transform.position,rotation=tool.transform.rotation,scale=(Vector3)AccessTools.Field(typeof(Obstacle),"_placeScale").GetValue(tool)});
        }
        /// <summary>
        /// Receivers schedule control again, so the rejected tool becomes movable instead of
        /// staying placed.
        /// </summary>
        private void Invalid(Obstacle tool,string text){ p.Emit(new WorkshopPacket{kind="portalinvalid",objectId=tool.NetworkObjectId,player=tool.playerInfosIndex.Value,text=text}); }
        /// <summary>
        /// Runs one frame later, not right away.
        /// </summary>
        private void ScheduleControl(ulong id){ control[id]=Time.frameCount+1; }
        private static void Control(Obstacle tool){
            // The old invisible target is destroyed before being replaced, so no stray object is
            // left behind.
            if(!tool)return; ObstacleManager.RemoveFromTile(tool); Transform old=AccessTools.Field(typeof(Obstacle),"_invisibleTarget").GetValue(tool) as Transform; if(old)UnityEngine.Object.Destroy(old.gameObject);
            // A new target at the tool's current pose, fed to both ease components, keeps the pad
            // where it is until the player moves it.
            Transform target=new GameObject("Portal second-pad movement target").transform; target.SetPositionAndRotation(tool.transform.position,tool.transform.rotation); AccessTools.Field(typeof(Obstacle),"_invisibleTarget").SetValue(tool,target); tool.positionEase.target=target; tool.rotationEase.target=target;
            // The state depends on ownership: the owner gets placing-by-player, other peers get
            // placing-by-other. Inputs are then enabled again.
            AccessTools.Method(typeof(Obstacle),"SetState").Invoke(tool,new object[]{tool.IsOwner ? Obstacle.ObstacleState.PLACING_BY_PLAYER : Obstacle.ObstacleState.PLACING_BY_OTHER}); tool.EnableInputs();
        }
        /// <summary>
        /// Honoured only during placement, and only when both the sender's player index and client
        /// id match the draft.
        /// </summary>
        internal void CancelRequest(PlayerData player,WorkshopPacket packet){ PortalDraft draft; if(Placement&&drafts.TryGetValue(packet.objectId,out draft)&&draft.player==player.playerIndex.Value&&draft.client==player.OwnerClientId)Cancel(draft); }
        /// <summary>
        /// The cancel text makes receivers skip posing the tool, and the owner unbinds if the tool
        /// is gone. Both pads are then deleted on the host.
        /// </summary>
        private void Cancel(PortalDraft draft){ if(!p.Host)return; p.Emit(new WorkshopPacket{kind="portalfinish",objectId=draft.tool,player=draft.player,target=draft.client,active=false,text="cancel"}); Obstacle first=WorkshopRelocate.Obstacle(draft.first),second=WorkshopRelocate.Obstacle(draft.tool); if(first)ObstacleManager.Delete(first); if(second)ObstacleManager.Delete(second); }
        internal bool CanDelete(Obstacle obj){
            // Non-portals, and every call on clients, are always allowed.
            if(!p.Host||!IsPortal(obj))return true;
            PortalPair pair=Pair(obj.NetworkObjectId); Obstacle other=pair==null?null:WorkshopRelocate.Obstacle(pair.a==obj.NetworkObjectId?pair.b:pair.a);
            // A portal cannot be deleted while its partner pad is reserved by relocation. An
            // unpaired pad has no partner and can always be deleted.
            return !other || !p.Relocate.Reserved(other);
        }
        /// <summary>
        /// Deleting either pad unlinks the pair and also deletes the other pad.
        /// </summary>
        internal void Deleted(ulong id){ if(!p.Host)return; PortalPair pair=Pair(id); if(pair!=null){ ulong other=pair.a==id ? pair.b : pair.a; p.Emit(new WorkshopPacket{kind="portalunlink",id=pair.id}); Obstacle obj=WorkshopRelocate.Obstacle(other); if(obj)ObstacleManager.Delete(obj); }
            // Any draft that uses this object as tool or entry pad is cancelled as well.
            foreach(PortalDraft draft in drafts.Values.Where((PortalDraft d)=>d.tool==id||d.first==id).ToArray()) Cancel(draft); }
        internal void Tick(){
            // Due entries are removed even when the phase has ended; Control runs only during
            // placement.
            foreach(KeyValuePair<ulong,int> pending in control.ToArray()) if(Time.frameCount>=pending.Value){control.Remove(pending.Key);Obstacle obj=WorkshopRelocate.Obstacle(pending.Key);if(obj&&Placement)Control(obj);}
            // A draft is void once placement ends, its player is gone, the player's client changed
            // or the tool is gone. The host cancels it, while clients only drop their local state.
            // A tool found in the placed state is handed back through Control, and Backspace from
            // the owning client requests a cancel.
            foreach(PortalDraft draft in drafts.Values.ToArray()){ PlayerData player=WorkshopPlugin.Player(draft.player); Obstacle tool=WorkshopRelocate.Obstacle(draft.tool); if(!Placement||!player||player.OwnerClientId!=draft.client||!tool){if(p.Host)Cancel(draft);else{drafts.Remove(draft.tool);control.Remove(draft.tool);}continue;} if(tool.state==Obstacle.ObstacleState.PLACED_BY_PLAYER&&!control.ContainsKey(draft.tool))ScheduleControl(draft.tool); if(player.IsOwner&&Keyboard.current!=null&&Keyboard.current.backspaceKey.wasPressedThisFrame)p.Request(new WorkshopPacket{kind="portalcancel",objectId=draft.tool,player=draft.player}); }
            if(!p.Host)return;
            // A pair with a missing pad is passed to Deleted with the missing id, which unlinks
            // the pair and removes the surviving pad.
            foreach(PortalPair pair in pairs.Values.ToArray()) if(!WorkshopRelocate.Obstacle(pair.a)||!WorkshopRelocate.Obstacle(pair.b))Deleted(!WorkshopRelocate.Obstacle(pair.a)?pair.a:pair.b);
            // Portal checks run only while the rules are active and a race is on.
            EnsureRound(); if(!p.Rules.active||!p.Racing||Time.unscaledTime<tickAt)return; tickAt=Time.unscaledTime+.025f;
            foreach(PlayerData player in GameManager.Players.Where((PlayerData x)=>x&&x.controller&&!x.isDead.Value&&!x.finishedRace.Value)){
                int id=player.playerIndex.Value; Vector3 current=player.controller.sphereRigidbody.position; Vector3 old;
                PortalTransit left;
                // While in transit, the player is not tested against pads. Transit ends when the
                // sphere lands within max(1, radius) of the destination or after 2 seconds, and a
                // 0.2 second guard follows.
                if(transit.TryGetValue(id,out left)){ previous[id]=current; if(Vector3.Distance(current,left.position)<Mathf.Max(1f,player.controller.SphereRadius)||Time.unscaledTime>=left.expires){transit.Remove(id);guards[id]=Time.unscaledTime+.2f;WorkshopCompatibility.PortalTravel(id);} continue; }
                // A jump of more than 25 metres since the last sample, such as a respawn, resets
                // the segment to a single point, so no long segment sweeps across a pad.
                if(!previous.TryGetValue(id,out old)||Vector3.Distance(old,current)>25f)old=current; previous[id]=current;
                // locks.Exit gives the exit pad the player last used. clear reports whether the
                // player has left its area; with no such pad, it is true.
                WorkshopObject reserved=Pad(locks.Exit(id)); bool clear=!reserved || WorkshopPortalRules.ClearExit(Point(reserved.Area.InverseTransformPoint(current)),player.controller.SphereRadius);
                bool warped=false;
                // Only side a is ever a source, so travel runs one way, from entry to exit. Pads
                // that are not placed, or are reserved by relocation, are skipped.
                foreach(PortalPair pair in pairs.Values.ToArray()){ foreach(ulong side in new[]{pair.a}){ WorkshopObject source=Pad(side),exit=Pad(side==pair.a?pair.b:pair.a); if(!source||!exit||!source.Placed||!exit.Placed||p.Relocate.Reserved(source.obstacle)||p.Relocate.Reserved(exit.obstacle))continue;
                    // Both ends of the segment are moved into the source pad's local space.
                    // entries.Observe turns containment and crossing into a trigger, and
                    // locks.Ready applies the cooldown and the exit-clear test.
                    WorkshopMath.Point a=Point(source.Area.InverseTransformPoint(old)),b=Point(source.Area.InverseTransformPoint(current)); float radius=player.controller.SphereRadius; if(!entries.Observe(side,id,WorkshopPortalRules.Contains(b,radius),WorkshopPortalRules.Crosses(a,b,radius))||!locks.Ready(id,WorkshopPlugin.Now,clear))continue;
                    // A PortalCargo setting of 0 blocks players who are carrying cargo.
                    if(p.Settings["PortalCargo"]==0&&p.Rules.Carrying(id)!=null){p.Emit(new WorkshopPacket{kind="notice",player=id,text="Cargo cannot pass through portals in this lobby."});continue;}
                    Vector3 destination; if(!Destination(player,source,exit,out destination)){p.Emit(new WorkshopPacket{kind="notice",player=id,text="Portal exit blocked; no clear landing spot."});continue;}
                    // Rotates source orientation onto exit orientation. The owning client applies
                    // it to the car's heading and velocities.
                    Quaternion offset=exit.Area.rotation*Quaternion.Inverse(source.Area.rotation);
                    // The 2.2 second guard outlasts the 2 second transit deadline by the same 0.2
                    // seconds used after a transit ends.
                    locks.Travel(id,WorkshopPlugin.Now,p.Settings["PortalCooldown"],exit.obstacle.NetworkObjectId); transit[id]=new PortalTransit{position=destination,expires=Time.unscaledTime+2f}; previous.Remove(id); versions[id]=++nextWarp; guards[id]=Time.unscaledTime+2.2f;
                    // Stops after the first warp, so a player warps at most once per pass.
                    p.Emit(new WorkshopPacket{kind="portalwarp",player=id,id=nextWarp,objectId=side,target=exit.obstacle.NetworkObjectId,position=destination,rotation=offset}); warped=true; break;
                } if(warped)break; }
            }
        }
        private bool Destination(PlayerData player,WorkshopObject source,WorkshopObject exit,out Vector3 position){
            // Landing points sit this far from the exit centre. For example, radius 0.5 gives
            // 1.8+0.5+0.5 = 2.8 metres.
            float radius=player.controller.SphereRadius,distance=1.8f+radius+.5f;
            // Tries front, back, right and left of the exit pad, then its centre, and takes the
            // first point that passes.
            foreach(Vector3 local in new[]{Vector3.forward*distance,Vector3.back*distance,Vector3.right*distance,Vector3.left*distance,Vector3.zero}){
                // Casts 12 metres down from 6 metres above the point, along the exit's up axis,
                // against floor layers only. Hits whose normal is more than about 69.5 degrees
                // from up (dot below 0.35) are rejected.
                RaycastHit hit; if(!Physics.Raycast(exit.Area.TransformPoint(local)+exit.Area.up*6f,-exit.Area.up,out hit,12f,GameManager.instance.floorLayer,QueryTriggerInteraction.Ignore)||Vector3.Dot(hit.normal,exit.Area.up)<.35f)continue;
                // Lifts the point radius plus 0.25 off the surface; it must also pass the game's
                // position and bounds checks.
                Vector3 candidate=hit.point+hit.normal*(radius+.25f); if(!WorkshopPlugin.Valid(candidate)||!ObstacleManager.IsObstaclePositionValidBounds(candidate,radius))continue;
                // Uses a sphere slightly smaller than the car, so colliders that only touch its
                // edge do not block the spot.
                int count=Physics.OverlapSphereNonAlloc(candidate,radius*.95f,clearance,~0,QueryTriggerInteraction.Ignore); bool clear=count<clearance.Length;
                // The player's own body and both pads are ignored. Any other collider makes the
                // spot unusable.
                for(int i=0;i<count&&clear;i++){Collider c=clearance[i];if(!c||c.attachedRigidbody==player.controller.sphereRigidbody||c.GetComponentInParent<PlayerNetworking>()==player.playerNetworking)continue;Obstacle o=c.GetComponentInParent<Obstacle>();if(o!=source.obstacle&&o!=exit.obstacle)clear=false;}
                if(!clear)continue;
                position=candidate; return true;
            }
            // Reached only when all five points fail.
            position=Vector3.zero; return false;
        }
        /// <summary>
        /// Ids of 0 or below and pads linked to themselves are ignored. An existing pair with the
        /// same id is overwritten.
        /// </summary>
        private void Link(int id,ulong a,ulong b){ if(id<=0||a==b)return; PortalPair pair=new PortalPair{id=id,a=a,b=b}; pairs[id]=pair; links[a]=links[b]=id; }
        private void Unlink(int id){ PortalPair pair; if(pairs.TryGetValue(id,out pair)){links.Remove(pair.a);links.Remove(pair.b);pairs.Remove(id);} }
        /// <summary>
        /// Sorting by player and pair id keeps the parallel arrays aligned, so index i in each
        /// array describes one traveller or one pair.
        /// </summary>
        internal void Snapshot(WorkshopPacket packet){ EnsureRound(); packet.portalTravellers=versions.Keys.OrderBy(x=>x).ToArray(); packet.portalVersions=packet.portalTravellers.Select(x=>versions[x]).ToArray(); var rows=pairs.Values.OrderBy(x=>x.id).ToArray(); packet.portalPairs=rows.Select(x=>x.id).ToArray(); packet.portalA=rows.Select(x=>x.a).ToArray(); packet.portalB=rows.Select(x=>x.b).ToArray(); }
        internal void Synchronize(WorkshopPacket packet){
            // Clients only. The packet is ignored entirely if the pair arrays are missing or
            // differ in length.
            if(p.Host||packet.portalPairs==null||packet.portalA==null||packet.portalB==null||packet.portalPairs.Length!=packet.portalA.Length||packet.portalPairs.Length!=packet.portalB.Length)return;
            EnsureRound();
            // Versions are replaced only when both traveller arrays are present and the same
            // length.
            if(packet.portalTravellers!=null&&packet.portalVersions!=null&&packet.portalTravellers.Length==packet.portalVersions.Length){versions.Clear();for(int i=0;i<packet.portalTravellers.Length;i++)versions[packet.portalTravellers[i]]=packet.portalVersions[i];}
            // The pair tables are rebuilt from the packet, not merged.
            pairs.Clear();links.Clear();for(int i=0;i<packet.portalPairs.Length;i++)Link(packet.portalPairs[i],packet.portalA[i],packet.portalB[i]);
        }
        internal void Event(WorkshopPacket packet){
            if(packet.kind=="portalstage"){
                // The draft records the owner's client id at receive time, so Tick drops it if
                // ownership changes. Scheduled control returns the tool to the player for the exit
                // placement.
                PlayerData owner=WorkshopPlugin.Player(packet.player); if(!owner)return; drafts[packet.objectId]=new PortalDraft{tool=packet.objectId,first=packet.target,player=packet.player,client=owner.OwnerClientId}; ScheduleControl(packet.objectId);
                if(owner.IsOwner)WorkshopOverlay.Notice("Entry placed. Move and place the exit. Backspace cancels both.");
            } else if(packet.kind=="portalinvalid"){
                // Makes the rejected tool movable again on every peer.
                ScheduleControl(packet.objectId);
                PlayerData owner=WorkshopPlugin.Player(packet.player); if(owner&&owner.IsOwner)WorkshopOverlay.Notice(packet.text);
            } else if(packet.kind=="portalpair") Link(packet.id,packet.objectId,packet.target);
            else if(packet.kind=="portalunlink") Unlink(packet.id);
            else if(packet.kind=="portalfinish"){
                // Every receiver drops the draft and any pending control for the tool.
                drafts.Remove(packet.objectId);control.Remove(packet.objectId); PlayerData owner=WorkshopPlugin.Player(packet.player); Obstacle tool=WorkshopRelocate.Obstacle(packet.objectId);
                // Unless the draft was cancelled, the tool is snapped to the host's pose and
                // marked placed.
                if(packet.text!="cancel"&&tool){WorkshopRelocate.Pose(packet.objectId,packet.position,packet.rotation,packet.scale);AccessTools.Method(typeof(Obstacle),"SetState").Invoke(tool,new object[]{Obstacle.ObstacleState.PLACED_BY_PLAYER});}
                // Only the owning client named in the packet commits. If the tool is gone, the
                // player is marked as having placed and is unbound.
                if(owner&&owner.IsOwner&&owner.OwnerClientId==packet.target){committing=true;try{if(tool)owner.PlaceObstacle(tool,false,false);else{owner.placedObstacle.Value=true;owner.UnBindFromObstacle();}}finally{committing=false;}}
            } else if(packet.kind=="portalwarp" && p.Rules.active&&p.Racing&&WorkshopPlugin.Valid(packet.position)){EnsureRound();PlayerData player=WorkshopPlugin.Player(packet.player);if(!player||player.isDead.Value||player.finishedRace.Value||!tokens.Accept(packet.player,packet.id))return;EnsureRound();versions[packet.player]=packet.id;guards[packet.player]=Time.unscaledTime+2.2f;p.World.ForgetPortalTravel(packet.player);WorkshopCompatibility.PortalTravel(packet.player);if(player.IsOwner&&player.controller){
                // The offset turns velocity, angular velocity, forward vector and body rotation;
                // the car's visual rotation is turned separately. On the host, ConfirmFrame ends
                // the transit at once.
                SphereCarController controller=player.controller; Rigidbody body=controller.sphereRigidbody; Quaternion offset=Quaternion.Normalize(packet.rotation); Quaternion oldCar=controller.car.rotation; Vector3 velocity=offset*body.velocity,angular=offset*body.angularVelocity,forward=offset*controller.car.forward; controller.Teleport(packet.position,offset*body.rotation,forward,velocity,angular); controller.car.rotation=offset*oldCar; if(p.Host)ConfirmFrame(packet.player);
            }
            // Every peer that accepted the warp pulses both pads, not only the owner.
            WorkshopObject source=Pad(packet.objectId),exit=Pad(packet.target);
            if(source)WorkshopVisual.Pulse(source.Area.position,new Color(.1f,.8f,1f));if(exit)WorkshopVisual.Pulse(exit.Area.position,new Color(.7f,.3f,1f));
            }
        }
        /// <summary>
        /// Clears only round state: drafts and pairs survive. travelEpoch is set to -1, so the next
        /// EnsureRound stores the current epoch.
        /// </summary>
        internal void RoundReset(){versions.Clear();guards.Clear();travelEpoch=-1;previous.Clear();transit.Clear();entries.Reset();locks.Reset();tokens.Reset();nextWarp=0;tickAt=0;}
        /// <summary>
        /// Full reset that also drops drafts, pending control and pairs, and restarts pair ids from
        /// 0.
        /// </summary>
        internal void Reset(){RoundReset();drafts.Clear();control.Clear();pairs.Clear();links.Clear();nextPair=0;}
    }
    /// <summary>
    /// Reads an int field named "player" from the first argument. If that player is still guarded
    /// after a portal warp, WorkshopCompatibility.PortalTravel is called again before Remember
    /// runs.
    /// </summary>
    internal static class WorkshopPortalChaosGuard { private static void Prefix(object __0){ WorkshopPlugin p=WorkshopPlugin.Instance; if(!p||__0==null)return; FieldInfo field=AccessTools.Field(__0.GetType(),"player"); if(field!=null){ int player=(int)field.GetValue(__0); if(p.Portals.Guarding(player))WorkshopCompatibility.PortalTravel(player); } } }
}
