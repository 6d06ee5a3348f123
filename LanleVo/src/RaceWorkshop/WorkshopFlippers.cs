/*
 * Runs launch pads: geometry rules decide whether a car's movement enters a pad's volume, and a
 * timed cycle raises, holds and lowers the pad. On the host, Tick samples living cars about every
 * 20 ms of unscaled time and tests each move segment in the pad's local space. When a car newly
 * enters an idle pad, Tick starts a numbered cycle and emits a state packet plus a launch for
 * every car on the pad. Snapshot packs active cycles into parallel arrays; Synchronize replaces a
 * client's cycles with them. Event applies single packets, using serials to ignore stale or
 * repeated ones, and all state resets when the rules epoch changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Player;

namespace LanleVo.RaceWorkshop {
    /// <summary>
    /// Tests a sphere's center against a pad-local box that is widened horizontally by 35% of the
    /// radius, with a vertical band at Top plus radius, plus or minus Tolerance. For radius 1 that
    /// means x within ±2.35, y from 0.91 to 1.71 and z within ±2.85.
    /// </summary>
    public static class WorkshopFlipperRules {
        public const double HalfWidth=2,HalfLength=2.5,Top=.31,Tolerance=.4;
        /// <summary>
        /// A zero-length segment, so Slab falls back to a plain range check on each axis.
        /// </summary>
        public static bool Contains(WorkshopMath.Point point,double radius)=>Crosses(point,point,radius);
        /// <summary>
        /// Clips the segment's parameter range [0,1] against each axis in turn; the segment hits
        /// the box if any of the range survives. A non-finite input, or a radius of zero or less or
        /// above 10, never hits.
        /// </summary>
        public static bool Crosses(WorkshopMath.Point from,WorkshopMath.Point to,double radius){
            if(!WorkshopRules.Finite(radius)||radius<=0||radius>10||!Finite(from)||!Finite(to))return false;
            double near=0,far=1;
            if(!Slab(from.x,to.x,-2-radius*.35,2+radius*.35,ref near,ref far))return false;
            if(!Slab(from.y,to.y,Top+radius-Tolerance,Top+radius+Tolerance,ref near,ref far))return false;
            return Slab(from.z,to.z,-2.5-radius*.35,HalfLength+radius*.35,ref near,ref far);
        }
        static bool Finite(WorkshopMath.Point p)=>WorkshopRules.Finite(p.x)&&WorkshopRules.Finite(p.y)&&WorkshopRules.Finite(p.z);
        /// <summary>
        /// When the segment is parallel to the axis, the point must already lie in range. Otherwise
        /// t1 and t2 are where it meets the two planes, ordered so t1 is the smaller. For example,
        /// moving from 5 to -5 against [-2,2] gives 0.7 and 0.3, which are swapped to [0.3,0.7].
        /// </summary>
        static bool Slab(double from,double to,double min,double max,ref double near,ref double far){
            double span=to-from;
            if(Math.Abs(span)<1e-9)return from>=min&&from<=max;
            double t1=(min-from)/span,t2=(max-from)/span;if(t1>t2){double s=t1;t1=t2;t2=s;}
            near=Math.Max(near,t1);far=Math.Min(far,t2);
            return near<=far;
        }
    }

    public enum FlipperPhase { Rising, Raised, Returning, Resting }
    /// <summary>
    /// Times a pad: it rises for 0.18 s, holds at 85 degrees for hold seconds, returns over lower
    /// seconds, then rests.
    /// </summary>
    public sealed class WorkshopFlipperCycle {
        public const double RiseTime=.18,MaxAngle=85;
        public readonly int serial;
        public readonly double start,hold,lower;
        public WorkshopFlipperCycle(int serial,double start,double hold,double lower){
            // Requires a positive serial, a start of at least 0, a hold of 0 to 10 and a lower of
            // 1 to 10; callers catch the exception.
            if(serial<=0||!WorkshopRules.Finite(start)||start<0||!WorkshopRules.Finite(hold)||hold<0||hold>10||
               !WorkshopRules.Finite(lower)||lower<1||lower>10)throw new ArgumentOutOfRangeException("Invalid flipper cycle");
            this.serial=serial;this.start=start;this.hold=hold;this.lower=lower;
        }
        public FlipperPhase Phase(double now){
            // A non-finite clock reads as Raised. A clock before the start counts as Rising, and
            // Ease then clamps the angle to 0.
            if(!WorkshopRules.Finite(now))return FlipperPhase.Raised;
            double elapsed=now-start;
            if(elapsed<RiseTime)return FlipperPhase.Rising;
            if(elapsed<RiseTime+hold)return FlipperPhase.Raised;
            // With start 10, hold 1 and lower 2, the pad rises until 10.18, is raised until 11.18,
            // returns until 13.18 and rests after that.
            if(elapsed<RiseTime+hold+lower)return FlipperPhase.Returning;
            return FlipperPhase.Resting;
        }
        public double Angle(double now){
            var phase=Phase(now);double elapsed=now-start;
            if(phase==FlipperPhase.Resting)return 0;
            if(phase==FlipperPhase.Raised)return MaxAngle;
            if(phase==FlipperPhase.Rising)return MaxAngle*Ease(elapsed/RiseTime);
            // Eases from 85 back to 0; halfway through the return the angle is 42.5.
            return MaxAngle*(1-Ease((elapsed-RiseTime-hold)/lower));
        }
        /// <summary>
        /// Smoothstep on a value clamped to [0,1]: 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        static double Ease(double value){value=Math.Max(0,Math.Min(1,value));return value*value*(3-2*value);}
    }

    /// <summary>
    /// Remembers which platform:player pairs were inside at their last observation. Observe reports
    /// an entry only when a pair was not inside before and its segment crossed the box, so resting
    /// on a pad never retriggers until the car leaves. A car that passes fully through within one
    /// sample still triggers but is not stored as inside.
    /// </summary>
    public sealed class WorkshopFlipperEntries {
        readonly HashSet<string>inside=new HashSet<string>();
        public bool Observe(ulong platform,int player,bool contains,bool crossed){
            string key=platform+":"+player;bool previous=inside.Contains(key);
            if(contains)inside.Add(key);else inside.Remove(key);
            return !previous&&crossed;
        }
        public void Reset()=>inside.Clear();
    }

    sealed class WorkshopFlippers {
        readonly WorkshopPlugin p;
        /// <summary>
        /// Holds at most one cycle per pad network id. impulses keeps the highest cycle serial
        /// already applied for each pad:player pair.
        /// </summary>
        readonly Dictionary<ulong,WorkshopFlipperCycle>cycles=new Dictionary<ulong,WorkshopFlipperCycle>();
        readonly Dictionary<int,Vector3>previous=new Dictionary<int,Vector3>();
        readonly Dictionary<string,int>impulses=new Dictionary<string,int>();
        readonly WorkshopFlipperEntries entries=new WorkshopFlipperEntries();
        /// <summary>
        /// serial numbers this round's cycles from 1. An epoch of -1 forces EnsureRound to adopt
        /// the current epoch, and tickAt throttles Tick.
        /// </summary>
        int serial,epoch=-1;float tickAt;
        internal WorkshopFlippers(WorkshopPlugin plugin)=>p=plugin;
        void EnsureRound(){if(epoch!=p.Rules.epoch){Reset();epoch=p.Rules.epoch;}}
        internal WorkshopFlipperCycle Cycle(ulong id){EnsureRound();return cycles.TryGetValue(id,out var c)?c:null;}
        /// <summary>
        /// Setting the epoch to -1 makes the next EnsureRound take the current rules epoch without
        /// resetting again.
        /// </summary>
        internal void Reset(){cycles.Clear();previous.Clear();impulses.Clear();entries.Reset();serial=0;epoch=-1;tickAt=0;}
        bool Alive(PlayerData player)=>player && player.controller && player.controller.sphereRigidbody && !player.isDead.Value && !player.finishedRace.Value;
        internal void Tick(){
            if(!p.Rules.active){Reset();return;}EnsureRound();
            // Runs only on the host while racing, at most every 0.02 s of unscaled time, so time
            // scaling does not change the sampling rate.
            if(!p.Host || !p.Racing || Time.unscaledTime<tickAt)return;tickAt=Time.unscaledTime+.02f;
            float elapsed=p.World.Elapsed;
            // Resting cycles are removed so the pad can fire again; the list is materialized with
            // ToArray before removing from the dictionary.
            foreach(var item in cycles.Where(x=>x.Value.Phase(elapsed)==FlipperPhase.Resting).ToArray())cycles.Remove(item.Key);
            // Players are ordered by index, so when several cars enter at once the first in that
            // order claims the pad.
            var players=Game.GameManager.Players.Where(Alive).OrderBy(x=>x.playerIndex.Value).ToArray();
            // Only kind-9 objects that are placed, spawned, not being placed and not reserved by
            // Relocate act as pads.
            var platforms=p.World.objects.Where(o=>o && o.kind==9 && o.Placed &&
                o.obstacle.NetworkObject && o.obstacle.NetworkObject.IsSpawned &&
                !o.obstacle.IsCurrentlyBeingPlaced && !p.Relocate.Reserved(o.obstacle)).ToArray();
            foreach(var player in players){
                int id=player.playerIndex.Value;
                Vector3 current=player.controller.sphereRigidbody.position;
                // A jump of more than 25 units since the last sample is treated as no movement, so
                // the crossing test reduces to Contains at the new position.
                Vector3 old=previous.TryGetValue(id,out var oldPosition)&&(current-oldPosition).sqrMagnitude<=25*25?oldPosition:current;
                previous[id]=current;
                foreach(var platform in platforms){
                    ulong objectId=platform.obstacle.NetworkObjectId;
                    float radius=player.controller.SphereRadius;
                    var before=Point(platform.Area.InverseTransformPoint(old));
                    var now=Point(platform.Area.InverseTransformPoint(current));
                    bool contains=WorkshopFlipperRules.Contains(now,radius);
                    // Observe runs for every pad, even busy ones, so inside-tracking stays current
                    // and a car resting on a pad cannot fire it again once it finishes.
                    if(!entries.Observe(objectId,id,contains,WorkshopFlipperRules.Crosses(before,now,radius)))continue;
                    if(cycles.ContainsKey(objectId))continue;
                    var cycle=new WorkshopFlipperCycle(++serial,elapsed,p.Settings["FlipperHold"],p.Settings["FlipperReturn"]);
                    cycles[objectId]=cycle;
                    // Packet fields carry the cycle: number holds the start, volume the hold and
                    // scale.x the lower time; Event reads them back in the same way.
                    p.Emit(new WorkshopPacket{kind="flipperstate",objectId=objectId,id=cycle.serial,number=(float)cycle.start,volume=(float)cycle.hold,scale=new Vector3((float)cycle.lower,0,0)});
                    // Launches the entering player plus every other living car currently inside
                    // the pad volume.
                    foreach(var assisted in players.Where(candidate=>candidate==player||
                        WorkshopFlipperRules.Contains(Point(platform.Area.InverseTransformPoint(candidate.controller.sphereRigidbody.position)),candidate.controller.SphereRadius))){
                        // The direction is 45 degrees between the pad's local up and forward,
                        // turned into world space. A strength of 20 gives about 14.14 on each of
                        // those axes.
                        var impulse=platform.Area.TransformDirection(new Vector3(0,1,1).normalized)*p.Settings["FlipperStrength"];
                        p.Emit(new WorkshopPacket{kind="flipperlaunch",objectId=objectId,id=cycle.serial,player=assisted.playerIndex.Value,velocity=impulse});
                    }
                }
            }
        }
        static WorkshopMath.Point Point(Vector3 value)=>new WorkshopMath.Point(value.x,value.y,value.z);
        internal void Snapshot(WorkshopPacket packet){
            EnsureRound();
            // When the rules are inactive, empty arrays are sent. Active cycles are sorted by
            // object id so the five arrays stay aligned.
            var active=p.Rules.active?cycles.Where(x=>x.Value.Phase(p.World.Elapsed)!=FlipperPhase.Resting).OrderBy(x=>x.Key).ToArray():new KeyValuePair<ulong,WorkshopFlipperCycle>[0];
            packet.flipperObjects=active.Select(x=>x.Key).ToArray();
            packet.flipperSerials=active.Select(x=>x.Value.serial).ToArray();
            packet.flipperStarts=active.Select(x=>(float)x.Value.start).ToArray();
            packet.flipperHolds=active.Select(x=>(float)x.Value.hold).ToArray();
            packet.flipperReturns=active.Select(x=>(float)x.Value.lower).ToArray();
        }
        /// <summary>
        /// Clients only. An inactive packet resets everything, and arrays of mismatched length are
        /// ignored as a whole.
        /// </summary>
        internal void Synchronize(WorkshopPacket packet){
            if(p.Host)return;
            if(!packet.active){Reset();return;}
            EnsureRound();
            int count=packet.flipperObjects==null?0:packet.flipperObjects.Length;
            if(packet.flipperSerials==null||packet.flipperStarts==null||packet.flipperHolds==null||
               packet.flipperReturns==null||packet.flipperSerials.Length!=count||packet.flipperStarts.Length!=count||
               packet.flipperHolds.Length!=count||packet.flipperReturns.Length!=count)return;
            // Building into a copy means one invalid entry leaves the current cycles untouched.
            var copy=new Dictionary<ulong,WorkshopFlipperCycle>();
            for(int i=0;i<count;i++)try{
                copy[packet.flipperObjects[i]]=new WorkshopFlipperCycle(packet.flipperSerials[i],packet.flipperStarts[i],packet.flipperHolds[i],packet.flipperReturns[i]);
            }catch(ArgumentOutOfRangeException){return;}
            // A full replacement, so cycles missing from the snapshot disappear.
            cycles.Clear();
            foreach(var item in copy)cycles[item.Key]=item.Value;
        }
        internal void Event(WorkshopPacket packet){
            if(!p.Rules.active)return;EnsureRound();
            if(packet.kind=="flipperstate"){
                // Only a higher serial replaces the current cycle for a pad; packets with invalid
                // timing are dropped without effect.
                var current=Cycle(packet.objectId);if(current!=null && current.serial>=packet.id)return;
                try{cycles[packet.objectId]=new WorkshopFlipperCycle(packet.id,packet.number,packet.volume,packet.scale.x);}catch(ArgumentOutOfRangeException){}
            } else if(packet.kind=="flipperlaunch" && packet.id>0 && WorkshopPlugin.Valid(packet.velocity) && packet.velocity.magnitude<=81f){
                var player=WorkshopPlugin.Player(packet.player);
                // Only the car's owner applies the impulse, so it is applied once across all
                // machines.
                if(!Alive(player) || !player.IsOwner || !p.Racing)return;
                string key=packet.objectId+":"+packet.player;
                // Each pad:player pair applies each cycle serial only once; duplicates and older
                // serials are ignored.
                if(impulses.TryGetValue(key,out int seen)&&seen>=packet.id)return;impulses[key]=packet.id;
                // VelocityChange adds the vector straight to velocity, regardless of mass.
                player.controller.sphereRigidbody.AddForce(packet.velocity,ForceMode.VelocityChange);
            }
        }
    }
}
