/*
 * Runs the chaos rules for a race on top of networked packets. Each client's car pose reaches the
 * host through Frame, which checks it and re-emits it as a "car" packet. Event hands those "car"
 * packets to Remember, and routes every other packet kind to the matching visual or physics
 * action. Every 50 ms the host's Tick decides potato, trail, echo, gate, tether, magnet and
 * collision outcomes from the remembered frames and emits the results. Visuals rebuild bombs,
 * masks, shields and tether lines from that shared state. ClearRound resets everything between
 * rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.ChaosSystems {
internal sealed class ChaosWorld {
    /// <summary>
    /// Plugin that owns networking (Emit), rule state (Rules), settings and the per-player ability
    /// tables that this class reads and resets.
    /// </summary>
    private readonly ChaosPlugin p;
    private readonly ChaosGateEvents gateEvents;
    private readonly ChaosTofuDrift tofu;
    /// <summary>
    /// frames holds the newest accepted pose per player index on every peer. startFrames is
    /// host-only and keeps the first pose seen each round.
    /// </summary>
    private readonly Dictionary<int, CarFrame> frames=new(), startFrames=new();
    /// <summary>
    /// Shoves queued through QueueForce are summed per car here and emitted once per host tick,
    /// then cleared.
    /// </summary>
    private readonly Dictionary<int, Vector3> forces=new();
    /// <summary>
    /// Host-only rolling pose history per car, used to place echo ghosts in the past.
    /// </summary>
    private readonly Dictionary<int, List<CarFrame>> history=new();
    /// <summary>
    /// Time of the history frame last announced as each car's echo, so an unchanged ghost is not
    /// re-sent.
    /// </summary>
    private readonly Dictionary<int, float> echoSent=new();
    private readonly Dictionary<int, GameObject> echoes=new(), bombs=new(), shieldVisuals=new();
    private readonly Dictionary<string, GameObject> tethers=new();
    /// <summary>
    /// Per-car visual masks: cosmetics for the fragile look, camouflages for stealth. Each must be
    /// restored before it is dropped.
    /// </summary>
    private readonly Dictionary<int, VisualMask> cosmetics=new(), camouflages=new();
    // Transient mod state must be orderable for host-authoritative pairs.
    private readonly Dictionary<string, float> pairLocks=new(); private readonly ChaosGateState gates=new();
    /// <summary>
    /// fragileSpent marks fragile cars whose one collision has already been used; dead is the
    /// host's view of which players were dead at the last tick.
    /// </summary>
    private readonly HashSet<int> fragileSpent=new(), dead=new();
    /// <summary>
    /// Last time each player was killed by this class; Kill uses it to drop repeats within 0.6 s.
    /// </summary>
    private readonly Dictionary<int, float> killedAt=new();
    /// <summary>
    /// dashGift maps a player to the unscaled time its unlimited-boost gift ends; originalBoost
    /// keeps the boost limit to restore afterwards.
    /// </summary>
    private readonly Dictionary<int, float> dashGift=new();
    private readonly Dictionary<int, int> originalBoost=new();
    /// <summary>
    /// Trail segments keyed by their serial. They are built from "trail" packets and removed by
    /// "trailgone".
    /// </summary>
    private readonly Dictionary<int, TrailSegment> trails=new();
    /// <summary>
    /// Host-only tail point where each car's next trail segment starts.
    /// </summary>
    private readonly Dictionary<int, Vector3> trailLast=new();
    /// <summary>
    /// Network object IDs of obstacles spawned by SpawnGateTemporary, deleted by CleanTemporary.
    /// </summary>
    private readonly HashSet<ulong> temporary=new();
    internal readonly List<ChaosPlaced> pads=new();
    /// <summary>
    /// Serial source for trail segments on the host. It is not reset by ClearRound, so serials keep
    /// growing across rounds.
    /// </summary>
    private int nextId=1;
    /// <summary>
    /// Potato carrier as this peer learned it from "potato" packets; -1 means none. The host's
    /// authoritative value is p.Rules.Carrier.
    /// </summary>
    private int carrier=-1;
    /// <summary>
    /// Forwards a pickup death to the gate event logic.
    /// </summary>
    internal void PlayerPickupDeath(int id){gateEvents.PlayerDied(id);}
    /// <summary>
    /// Local unscaled time when the potato fuse ends, rebuilt from the remaining seconds in each
    /// "potato" packet.
    /// </summary>
    private float fuseEnd;
    private float lastTick;
    private float visualAt;
    /// <summary>
    /// Earliest unscaled time for the next host rules tick; visualAt does the same for Visuals.
    /// </summary>
    private float hostAt;
    internal ChaosWorld(ChaosPlugin plugin){
        p=plugin;
        gateEvents=new ChaosGateEvents(plugin,this);
        tofu=new ChaosTofuDrift(plugin);
    }
    /// <summary>
    /// Returns null for a player with no accepted pose yet.
    /// </summary>
    internal CarFrame Get(int id){CarFrame f;return frames.TryGetValue(id,out f)?f:null;}
    // The first frame the host saw for a car this round is its start pose.
    internal bool StartPose(int id, out Vector3 position, out Quaternion rotation){
        CarFrame f;if(startFrames.TryGetValue(id,out f)){position=f.position;rotation=f.rotation;return true;}
        position=Vector3.zero;rotation=Quaternion.identity;return false;
    }
    /// <summary>
    /// Host-side check of a client's reported pose. It compares the pose with the host's own
    /// rigidbody for that car. A pose more than 15 units away (225 is 15 squared) is dropped.
    /// Otherwise velocity is capped at 160 and rotation normalized before the pose is rebroadcast
    /// as a "car" packet.
    /// </summary>
    internal void Frame(ChaosPacket packet){
        Player.PlayerData data=ChaosPlugin.Find(packet.player);
        if(!data||!data.controller) return;
        Vector3 current=data.controller.sphereRigidbody.position;
        // Reject obvious forged poses; legitimate cars cannot teleport away at low latency.
        if((packet.position-current).sqrMagnitude>225f) return;
        packet.velocity=Vector3.ClampMagnitude(packet.velocity,160f);
        packet.rotation=Quaternion.Normalize(packet.rotation);
        p.Emit(new ChaosPacket{kind="car",player=packet.player,position=packet.position,velocity=packet.velocity,
            rotation=packet.rotation,radius=data.controller.SphereRadius,dash=packet.dash});
    }
    /// <summary>
    /// Stores a received pose on every peer; only the host goes on to record start poses and
    /// history.
    /// </summary>
    private void Remember(ChaosPacket packet){
        CarFrame previous;frames.TryGetValue(packet.player,out previous);
        // Only a very large change is treated as a match restart or spoofed warp.
        if(p.IsHost&&previous!=null&&Vector3.Distance(previous.position,packet.position)>12f){
            history.Remove(packet.player);trailLast.Remove(packet.player);fragileSpent.Remove(packet.player);
        }
        // previous becomes the current position after a jump, so the swept segment used for pads,
        // gates and trails has zero length instead of spanning the warp.
        CarFrame f=new CarFrame{id=packet.player,position=packet.position,
            previous=previous!=null&&Vector3.Distance(previous.position,packet.position)<=12f
                ?previous.position:packet.position,velocity=packet.velocity,
            rotation=packet.rotation,radius=packet.radius,time=Time.unscaledTime,dash=packet.dash
        };
        frames[f.id]=f;
        if(p.IsHost&&!startFrames.ContainsKey(f.id)) startFrames[f.id]=f;
        if(!p.IsHost) return;
        List<CarFrame> list;
        if(!history.TryGetValue(f.id,out list)){list=new List<CarFrame>();history[f.id]=list;}
        list.Add(f);
        // Keep enough history for whichever age the host uses, plus transit slack.
        while(list.Count>0&&list[0].time<Time.unscaledTime-p.Settings["EchoDelay"]-2f)list.RemoveAt(0);
    }

    /// <summary>
    /// Runs every frame. The host rules block is rate-limited to 50 ms steps; visuals to 100 ms;
    /// the dash gift loop runs every frame on every peer.
    /// </summary>
    internal void Tick(){
        // Outside a round, only masks are restored. No rules, visuals or dash gifts run.
        if(!p.Rules.RoundActive){RestoreMasks();return;}
        gateEvents.Tick();
        // Frame-based step, capped at 0.1 s. Inside the host block it is replaced by the time
        // since the previous host tick.
        float deltaTime=Mathf.Clamp(Time.unscaledTime-lastTick,0f,0.1f);
        lastTick=Time.unscaledTime;
        // Host owns magnetic, trails, potato, tethers and forced shoves. Keep its
        // evidence/rules cadence independent from a client's rendering frame rate.
        if(p.IsHost&&p.Racing&&Time.unscaledTime>=hostAt){deltaTime=Mathf.Clamp(Time.unscaledTime-(hostAt-0.05f),0f,0.15f);hostAt=Time.unscaledTime+0.05f;
            foreach(var data in Game.GameManager.Players.Where(x=>x)){int id=data.playerIndex.Value;
                // A dead player loses its pad crossing memory and, if it holds the potato, drops
                // it. When a dead player comes back, its fragile use, history and trail anchor are
                // wiped, so it starts fresh.
                if(data.isDead.Value){dead.Add(id);foreach(var pad in pads)if(pad)pad.previous.Remove(id);if(p.Rules.Carrier==id)SetCarrier(-1);}
                else if(dead.Remove(id)){fragileSpent.Remove(id);history.Remove(id);trailLast.Remove(id);}
            }
            // Only cars that are alive, unfinished and have a pose younger than 0.75 s take part
            // this tick.
            var alive=frames.Values.Where(Alive).ToArray();
            foreach(var f in alive){
                tofu.Tick(f);
                if(p.Rules.Has(f.id,4))Echo(f);
                if(p.Rules.Has(f.id,5))Trail(f);
                // Measure the swept path instead of only its endpoints, so fast
                // crossings still touch pads and gates.
                foreach(var pad in pads.ToArray())if(pad&&pad.Ready){
                    // A card-0 pad hands out the potato only while no potato has been triggered.
                    // The car's swept path must pass within radius plus 1.1 of the pad, the car
                    // must not be suppressed, and Rules.Claim must accept it with the Fuse
                    // setting.
                    if(pad.card==0&&!p.Rules.PotatoTriggered&&ChaosMath.SegmentDistanceSquared(
                        Point(pad.transform.position),Point(f.previous),Point(f.position))<Mathf.Pow(f.radius+1.1f,2)&&
                        !CyvoLio.Expanded.ModifierImmunity.IsSuppressed(f.id)&&p.Rules.Claim(f.id,ChaosPlugin.Now,p.Settings["Fuse"]))
                        SetCarrier(f.id);
                    // A card-1 pad is a chaos gate; Gate does its own crossing test.
                    if(pad.card==1)Gate(pad,f);                }
                // A car dies on crossing another car's trail segment within radius plus 0.18.
                // Segments younger than 0.12 s and the car's own segments never kill. The trail
                // owner is credited as attacker.
                foreach(var segment in trails.Values.ToArray())if(segment.owner!=f.id&&Time.unscaledTime-segment.born>.12f&&
                    ChaosMath.SegmentsDistanceSquared(Point(f.previous),Point(f.position),Point(segment.a),Point(segment.b))<Mathf.Pow(f.radius+.18f,2))
                    Kill(f.id,segment.owner,"Tron trail");
            }
            // Each unordered pair of live cars is checked exactly once per host tick.
            for(int i=0;i<alive.Length;i++)for(int j=i+1;j<alive.Length;j++)Pair(alive[i],alive[j],deltaTime);
            // When the fuse runs out, the carrier is cleared before the kill. This broadcasts
            // carrier -1 so clients drop the bomb, then the explosion is announced.
            if(p.Rules.Carrier>=0&&ChaosPlugin.Now>=p.Rules.FuseEnd){int carrierId=p.Rules.Carrier;SetCarrier(-1);Kill(carrierId,-1,"Mod attack");p.Emit(new ChaosPacket{kind="explosion",player=carrierId});
            }
            // Segments older than TrailAge are removed through "trailgone" packets, so every peer
            // drops the same serials.
            foreach(var t in trails.Values.ToArray())if(Time.unscaledTime-t.born>p.Settings["TrailAge"])RemoveTrail(t.id);
            // Near-zero sums are skipped; the rest are capped at 160 like client velocities.
            foreach(var item in forces.ToArray())if(item.Value.sqrMagnitude>0.000001f)
                p.Emit(new ChaosPacket{kind="force",player=item.Key,velocity=Vector3.ClampMagnitude(item.Value,160f)});
            forces.Clear();
        }
        // For each active dash gift, a car that became suppressed gets its boost limit back
        // immediately and the gift ends.
        if(Time.unscaledTime>=visualAt){visualAt=Time.unscaledTime+0.1f;Visuals();}        foreach(var g in dashGift.ToArray()){
            if(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(g.Key)){int modifierImmunityOldMax;if(originalBoost.TryGetValue(g.Key,out modifierImmunityOldMax)){var modifierImmunityData=ChaosPlugin.Find(g.Key);if(modifierImmunityData&&modifierImmunityData.controller)modifierImmunityData.controller.maxBoostCount=modifierImmunityOldMax;}originalBoost.Remove(g.Key);dashGift.Remove(g.Key);continue;}            var data=ChaosPlugin.Find(g.Key);
            if(!data||!data.controller)continue;
            // While the gift lasts, the limit is raised to 999 and boost re-enabled every frame.
            // Expiry, round end or death restores the remembered limit.
            if(Time.unscaledTime<g.Value&&p.Rules.RoundActive&&!data.isDead.Value){
                data.controller.maxBoostCount=999;data.controller.AllowBoost();
            } else {
                int old;if(originalBoost.TryGetValue(g.Key,out old))data.controller.maxBoostCount=old;
                originalBoost.Remove(g.Key);dashGift.Remove(g.Key);
            }
        }
    }

    /// <summary>
    /// A pose older than 0.75 s counts as not alive, so cars whose packets stopped cannot be hit or
    /// pulled.
    /// </summary>
    private bool Alive(CarFrame f){
        var d=ChaosPlugin.Find(f.id);return d&&!d.isDead.Value&&!d.finishedRace.Value&&Time.unscaledTime-f.time<.75f;
    }
    /// <summary>
    /// Clears every remembered motion for a car, so its next pose starts with no swept segment
    /// across pads, gates or trails.
    /// </summary>
    internal void ForgetMotion(int id){foreach(var pad in pads)if(pad)pad.previous.Remove(id);frames.Remove(id);history.Remove(id);trailLast.Remove(id);echoSent.Remove(id);forces.Remove(id);}
    /// <summary>
    /// Adds to any force already queued this tick rather than replacing it.
    /// </summary>
    internal void QueueForce(int id,Vector3 value){Vector3 current;forces.TryGetValue(id,out current);forces[id]=current+value;}

    /// <summary>
    /// Host rule step for one pair: magnetism and tether pull act at range; fragile impacts, dash
    /// shields and potato passes need contact.
    /// </summary>
    private void Pair(CarFrame a,CarFrame b,float dt){
        // Cars less than 0.01 apart are skipped because the direction would be undefined.
        var delta=b.position-a.position;float distance=delta.magnitude;if(distance<.01f)return;var towards=delta/distance;
        if(p.Rules.Magnetic&&distance<p.Settings["MagnetRange"]){
            // Polarity flips every 3 seconds.
            float sign=((int)(Time.unscaledTime/3f)+a.id+b.id)%2==0?1:-1;
            // The same sign is used for both cars, with opposite directions, so the pair is pushed
            // symmetrically. A suppressed car is left out.
            if(!CyvoLio.Expanded.ModifierImmunity.IsSuppressed(a.id))Magnetic(a,towards,sign,dt);
            if(!CyvoLio.Expanded.ModifierImmunity.IsSuppressed(b.id))Magnetic(b,-towards,sign,dt);
        }
        // Linked cars pull each other back only when stretched beyond the tether length.
        if(p.Links.CanPull(a.id,b.id)&&distance>p.Settings["TetherLength"]){
            // Example: distance 14, TetherLength 10, TetherStrength 3 gives min(20, 12) = 12,
            // times a 0.05 s step = 0.6 speed toward each other.
            float pull=Mathf.Min(20,(distance-p.Settings["TetherLength"])*p.Settings["TetherStrength"])*dt;
            p.Emit(new ChaosPacket{kind="tetherforce",player=a.id,other=b.id,velocity=towards*pull});
            p.Emit(new ChaosPacket{kind="tetherforce",player=b.id,other=a.id,velocity=-towards*pull});
        }
        // Contact means centres within the two radii plus 0.45.
        if(distance>a.radius+b.radius+.45f)return;
        string key=Math.Min(a.id,b.id)+":"+Math.Max(a.id,b.id);
        // After a contact, the same pair is ignored for 0.45 s, so a single bump is not counted on
        // several ticks.
        if(pairLocks.TryGetValue(key,out float until)&&until>Time.unscaledTime)return;
        pairLocks[key]=Time.unscaledTime+.45f;
        // ChaosMath owns the host impact formula so it can be measured in isolation.
        float closing=(float)ChaosMath.ClosingSpeed(Point(delta),Point(a.velocity-b.velocity));
        bool fa=p.Rules.HasRole(a.id,Role.Fragile)&&!fragileSpent.Contains(a.id);
        bool fb=p.Rules.HasRole(b.id,Role.Fragile)&&!fragileSpent.Contains(b.id);
        // If either car is an unspent fragile car and the closing speed reaches FragileImpact,
        // both cars die, fragile or not. The fragile flag is spent on those cars only.
        if((fa||fb)&&closing>=p.Settings["FragileImpact"]){
            if(fa)fragileSpent.Add(a.id);if(fb)fragileSpent.Add(b.id);
            Kill(a.id,-1,"Mod attack");Kill(b.id,-1,"Mod attack");
            p.Emit(new ChaosPacket{kind="explosion",player=a.id});p.Emit(new ChaosPacket{kind="explosion",player=b.id});
            return;
        }
        // A dashing car shields the car it touches.
        if(a.dash)p.HostShield(b.id);
        if(b.dash)p.HostShield(a.id);
        // The setting is stored in tenths of a second: PassLockout 15 gives a 1.5 s lockout.
        double lockout=p.Settings["PassLockout"]/10d;
        // At most one pass per contact: after a pass from a to b, the return skips the reverse
        // check.
        if(p.Rules.Carrier==a.id&&p.Rules.Pass(b.id,ChaosPlugin.Now,lockout)){SetCarrier(b.id);return;}
        if(p.Rules.Carrier==b.id&&p.Rules.Pass(a.id,ChaosPlugin.Now,lockout))SetCarrier(a.id);
    }

    /// <summary>
    /// Only the car's sideways (right-axis) velocity is changed. ChaosMath.LateralDelta works out
    /// the amount from current side speed, pull direction, polarity, strength and step, limited by
    /// SideCap.
    /// </summary>
    private void Magnetic(CarFrame car,Vector3 towards,float polarity,float dt){
        var axis=car.rotation*Vector3.right;
        float speed=Vector3.Dot(car.velocity,axis),side=p.Settings["SideCap"];
        float delta=(float)ChaosMath.LateralDelta(speed,Vector3.Dot(towards,axis),polarity,
            p.Settings["MagnetStrength"],dt,side);
        p.Impulse(car.id,axis*delta);
    }

    private void Kill(int id,int attacker=-1,string cause="Mod attack"){
        // A kill for the same victim within 0.6 s of the last one is dropped, so overlapping rules
        // cannot report one crash twice.
        if(killedAt.TryGetValue(id,out float at)&&Time.unscaledTime-at<.6f)return;
        killedAt[id]=Time.unscaledTime;p.Kill(id,attacker,cause);
    }

    internal bool CanSteal(int id){return StealTarget(id)!=null;}

    /// <summary>
    /// Picks the nearest other live, unsuppressed car within StealRange of the caller's last pose.
    /// It returns null if the caller has no pose or is suppressed.
    /// </summary>
    private CarFrame StealTarget(int id){
        var self=Get(id);
        if(self==null||CyvoLio.Expanded.ModifierImmunity.IsSuppressed(id))return null;
        return frames.Values.Where(x=>x.id!=id&&!CyvoLio.Expanded.ModifierImmunity.IsSuppressed(x.id)&&Alive(x)&&
            Vector3.Distance(self.position,x.position)<p.Settings["StealRange"])
            .OrderBy(x=>(x.position-self.position).sqrMagnitude).FirstOrDefault();
    }

    internal void Steal(int id){
        var target=StealTarget(id);if(target==null)return;
        // Example: target velocity (40,0,0) with StealPercent 25 takes (10,0,0) from the target
        // and adds it to the thief.
        var amount=target.velocity*(p.Settings["StealPercent"]/100f);
        p.Impulse(target.id,-amount);p.Impulse(id,amount);
        p.Emit(new ChaosPacket{kind="pulse",position=target.position});
    }

    // Drop the shared Hot Potato and its per-car bomb visuals without exploding.
    internal bool DropPotatoOnDeath(int id){
        // Matches either this peer's carrier view or the host rule carrier. It returns false when
        // the player holds nothing.
        if(id<0||(carrier!=id&&p.Rules.Carrier!=id))return false;
        if(p.IsHost){if(p.Rules.Carrier==id)SetCarrier(-1);} // broadcasts carrier=-1 -> every client destroys its bomb
        else{carrier=-1;DestroyPotatoVisual(id);}
        return true;
    }

    // Destroy + forget a car's bomb and cosmetic mask. Caller must
    // clear carrier first (the bomb-recreate guard in Visuals() checks it).
    private void DestroyPotatoVisual(int id){
        GameObject bomb;
        if(bombs.TryGetValue(id,out bomb)){if(bomb)UnityEngine.Object.Destroy(bomb);bombs.Remove(id);}
        ReleaseCosmetic(id);
    }

    /// <summary>
    /// A suppressed player can never receive the potato; clearing with -1 always goes through.
    /// </summary>
    private void SetCarrier(int id){
        if(id>=0&&CyvoLio.Expanded.ModifierImmunity.IsSuppressed(id))return;
        p.Rules.Carrier=id;
        // amount is the fuse time left in seconds, not an end time, because clients rebuild
        // fuseEnd from their own clock.
        p.Emit(new ChaosPacket{kind="potato",player=id,amount=id<0?0f:(float)Math.Max(0d,p.Rules.FuseEnd-ChaosPlugin.Now)});
    }

    /// <summary>
    /// Host only. Shows the car's pose from EchoDelay seconds ago and kills other cars that sweep
    /// through it.
    /// </summary>
    private void Echo(CarFrame f){
        if(!history.TryGetValue(f.id,out var list))return;
        float target=Time.unscaledTime-p.Settings["EchoDelay"];
        // The newest history frame at or before the target time is used.
        var old=list.LastOrDefault(x=>x.time<=target);if(old==null)return;
        // History can be stale after a spawn or teleport. Never show or collide
        // with a pose that no longer corresponds to the real car.
        if(Time.unscaledTime-old.time>p.Settings["EchoDelay"]+.2f)return;
        // Avoid re-announcing an echo that is already visible and moving correctly.
        if(!echoSent.TryGetValue(f.id,out float sent)||sent!=old.time){
            echoSent[f.id]=old.time;
            p.Emit(new ChaosPacket{kind="echo",player=f.id,position=old.position,rotation=old.rotation});
        }
        // The ghost is a deterministic live obstacle during its short delay.
        foreach(var other in frames.Values.Where(x=>x.id!=f.id&&Alive(x)))
            if(ChaosMath.SegmentDistanceSquared(Point(old.position),Point(other.previous),Point(other.position))<Mathf.Pow(other.radius+f.radius*.7f,2))
                Kill(other.id,f.id,"Echo Traffic");
    }

    private void Trail(CarFrame f){
        // Tail point sits radius plus 1 behind the car along its forward axis.
        var tail=f.position-f.rotation*Vector3.forward*(f.radius+1f);
        if(!trailLast.TryGetValue(f.id,out var last)){trailLast[f.id]=tail;return;}
        // Moves under 1 unit wait for more distance. Jumps over 12 move the anchor but leave no
        // segment, so a warp never draws a wall across the track.
        float length=Vector3.Distance(last,tail);if(length<1)return;trailLast[f.id]=tail;if(length>12)return;
        p.Emit(new ChaosPacket{kind="trail",player=f.id,serial=nextId++,position=last,velocity=tail});
        // Predict removal by the same age/length values every client uses.
        float total=0;foreach(var old in trails.Values.Where(x=>x.owner==f.id).OrderByDescending(x=>x.born).ThenByDescending(x=>x.id).ToArray()){
            total+=old.length;if(total>p.Settings["TrailLength"])RemoveTrail(old.id);
        }
    }
    private void RemoveTrail(int id){p.Emit(new ChaosPacket{kind="trailgone",serial=id});}
    /// <summary>
    /// Distance from a point to segment a-b, projected and clamped to the ends. Example: point
    /// (5,1,0) to (0,0,0)-(10,0,0) gives t 0.5 and distance 1. A segment shorter than 0.01 is
    /// treated as point a.
    /// </summary>
    internal static float SegmentDistance(Vector3 point,Vector3 a,Vector3 b){
        var delta=b-a;float t=delta.sqrMagnitude<.0001f?0:Mathf.Clamp01(Vector3.Dot(point-a,delta)/delta.sqrMagnitude);
        return Vector3.Distance(point,a+delta*t);
    }
    private static ChaosMath.Point Point(Vector3 v){return new ChaosMath.Point(v.x,v.y,v.z);}

    /// <summary>
    /// Gate crossings are tested in the gate's local space, and the first car to cross spends the
    /// gate for everyone.
    /// </summary>
    private void Gate(ChaosPlaced gate,CarFrame f){
        var gateId=gate.obstacle.NetworkObjectId;
        // Each gate fires once; skip spent gates and gates without valid geometry.
        if(gates.Contains(gateId)||!gate.gateGeometry||!gate.gateGeometry.Valid)return;
        var point=gate.gateGeometry.Local(f.position);
        // Remember each car's last gate-local point so crossings are continuous.
        if(!gate.previous.TryGetValue(f.id,out var last))
            last=gate.gateGeometry.Local(f.previous);
        gate.previous[f.id]=point;
        if(!gate.gateGeometry.Crossed(last,point,f.radius))return;
        // TryActivate is the single decision point, so two cars crossing in the same tick cannot
        // both fire the gate.
        if(!gates.TryActivate(gateId))return;
        p.Emit(new ChaosPacket{kind="gatespent",objectId=gateId});
        var eventName=gateEvents.Activate(f.id,gate.transform.position);
        p.Note("Chaos Gate triggered: object="+gateId+" player="+f.id+" event="+eventName);
        p.Emit(new ChaosPacket{kind="gatefeedback",objectId=gateId,player=f.id,
            note="CHAOS GATE ACTIVATED!\n"+eventName});
        p.Emit(new ChaosPacket{kind="pulse",position=gate.transform.position+Vector3.up*2});
    }
    internal ulong[] SpentGates(){return gates.Spent();}
    /// <summary>
    /// Applies a spent-gate list (as returned by SpentGates) and updates every gate pad's spent
    /// look to match.
    /// </summary>
    internal void SynchronizeGates(ulong[] spent){
        gates.Synchronize(spent);
        foreach(var pad in pads)if(pad&&pad.card==1&&pad.obstacle)pad.SetGateSpent(gates.Contains(pad.obstacle.NetworkObjectId));
    }
    /// <summary>
    /// Registering the same pad twice is ignored. A gate pad takes its spent look from the current
    /// gate state right away.
    /// </summary>
    internal void Register(ChaosPlaced obj){
        if(!pads.Contains(obj))pads.Add(obj);
        if(obj.card==1&&obj.obstacle)obj.SetGateSpent(gates.Contains(obj.obstacle.NetworkObjectId));
    }

    /// <summary>
    /// Packet dispatcher. Gate packets return early; the rest fall through to the visual and state
    /// cases below.
    /// </summary>
    internal void Event(ChaosPacket packet){
        if(packet.kind=="gatespent"){
            gates.TryActivate(packet.objectId);
            foreach(var pad in pads)if(pad&&pad.card==1&&pad.obstacle&&pad.obstacle.NetworkObjectId==packet.objectId)pad.SetGateSpent(true);
            return;
        }
        if(packet.kind=="gatefeedback"){ChaosFeedback.NotifyAll(packet.note);return;}
        if(packet.kind=="gatephysics"){gateEvents.Receive(packet);return;}
        // Rocket thruster budgets are bounded to 30 seconds.
        if(packet.kind=="gatebudget"){var workshop=LanleVo.RaceWorkshop.WorkshopPlugin.Instance;if(workshop&&workshop.Rocket&&packet.amount>0&&packet.amount<=30)workshop.Rocket.BudgetThrusters(packet.amount);return;}
        if(packet.kind=="gatebudgetfire"){var workshop=LanleVo.RaceWorkshop.WorkshopPlugin.Instance;if(workshop&&workshop.Rocket&&packet.amount>0&&packet.amount<=30)workshop.Rocket.BudgetIgnite(packet.player,packet.amount);return;}
        if(packet.kind=="gatebudgetspent"){var workshop=LanleVo.RaceWorkshop.WorkshopPlugin.Instance;if(workshop&&workshop.Rocket)workshop.Rocket.BudgetMarkSpent(packet.player);return;}
        if(packet.kind=="gatebrake"||packet.kind=="gaterotate"){gateEvents.ApplyInstant(packet);return;}
        if(packet.kind=="gatesafety"){gateEvents.Suppress(packet);return;}
        if(packet.kind=="gaterevive")return;
        // Only the owning client warps its own live car.
        if(packet.kind=="gatewarp"){
            Player.PlayerData target=ChaosPlugin.Find(packet.player);
            if(target&&target.IsOwner&&target.controller&&!target.isDead.Value&&!target.finishedRace.Value&&ChaosPlugin.Finite(packet.position)){
                SphereCarController controller=target.controller;
                // The car is teleported with zero velocity and its remembered motion is cleared.
                // Otherwise the jump would count as a swept path across pads, gates and trails.
                controller.Teleport(packet.position,packet.rotation,packet.rotation*Vector3.forward,
                    Vector3.zero,Vector3.zero);controller.car.rotation=packet.rotation;ForgetMotion(packet.player);
                CyvoLio.ExtendedCore.CorePlugin.Instance.NotifyTeleported(packet.player);}
            return;
        }
        if(packet.kind=="car"){Remember(packet);return;}
        if(packet.kind=="potato"){
            // Replaces this peer's carrier view and fuse end. A carrier of 0 or more also marks
            // the potato as triggered, which stops card-0 pads from handing out another.
            int previous=carrier;carrier=packet.player;
            if(carrier>=0)p.Rules.PotatoTriggered=true;
            fuseEnd=Time.unscaledTime+packet.amount;
            // The old carrier's bomb is removed at once; Visuals does not destroy bombs that are
            // not its concern until the next refresh.
            if(previous>=0&&previous!=carrier)DestroyPotatoVisual(previous);
        }
        else if(packet.kind=="explosion")Explosion(packet.player);
        else if(packet.kind=="pulse")ChaosVisual.Pulse(packet.position,new Color(1,.6f,.1f));
        else if(packet.kind=="echo"){
            GameObject ghost;
            // One ghost per player is cloned from its car and reused. It is rebuilt only if
            // missing or destroyed.
            if(!echoes.TryGetValue(packet.player,out ghost)||!ghost){
                var data=ChaosPlugin.Find(packet.player);if(!data||!data.controller)return;
                ghost=ChaosVisual.Clone(data.controller.car.gameObject,"Echo Traffic",
                    new Color(.2f,.85f,1f,.45f),true,false);echoes[packet.player]=ghost;
            }
            ghost.transform.SetPositionAndRotation(packet.position,packet.rotation);
        } else if(packet.kind=="trail"){
            // Repeated serials are ignored, so a late join snapshot and a live packet cannot build
            // two copies. The packet's velocity field carries the segment end point.
            if(trails.ContainsKey(packet.serial))return;
            var trail=new TrailSegment{id=packet.serial,owner=packet.player,a=packet.position,b=packet.velocity,
                born=Time.unscaledTime,length=Vector3.Distance(packet.position,packet.velocity)
            };
            trail.visual=ChaosVisual.Line(trail.a,trail.b,new Color(.1f,.85f,1f),.22f);
            trails[trail.id]=trail;
        } else if(packet.kind=="trailgone"){
            TrailSegment trail;
            if(trails.TryGetValue(packet.serial,out trail)){UnityEngine.Object.Destroy(trail.visual);trails.Remove(packet.serial);}
        } else if(packet.kind=="dashgift"){
            if(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(packet.player))return;var data=ChaosPlugin.Find(packet.player);
            if(data&&data.controller){
                // Remember the original boost limit so it can be restored afterwards.
                if(!originalBoost.ContainsKey(packet.player))originalBoost[packet.player]=data.controller.maxBoostCount;
                dashGift[packet.player]=Time.unscaledTime+packet.amount;
            }
        }
    }

    /// <summary>
    /// Plays the car's own explosion effect as a five-second copy at the car, or a plain pulse if
    /// the effect is not found.
    /// </summary>
    internal void Explosion(int id){
        var data=ChaosPlugin.Find(id);
        if(!data||!data.controller||!data.controller.effects)return;var e=data.controller.effects;
        Transform template=e.deathEffects?e.deathEffects.transform.Find("CarExplosionVFX"):null;
        if(template){
            var go=UnityEngine.Object.Instantiate(template.gameObject);
            go.transform.position=data.controller.car.position;go.SetActive(true);
            foreach(var s in go.GetComponentsInChildren<ParticleSystem>(true))s.Play();
            UnityEngine.Object.Destroy(go,5);
        } else ChaosVisual.Pulse(data.controller.car.position,new Color(1,.3f,.1f));
    }

    /// <summary>
    /// Rebuilds per-car visuals from current state every 0.1 s; entries for cars with no controller
    /// are left untouched.
    /// </summary>
    private void Visuals(){
        foreach(var data in Game.GameManager.Players.Where(x=>x&&x.controller)){
            // Fragile shows only while the role's collision is unspent and the car is alive.
            int id=data.playerIndex.Value;bool fragile=p.Rules.HasRole(id,Role.Fragile)&&!fragileSpent.Contains(id)&&!data.isDead.Value;
            bool hidden=p.invisible.TryGetValue(id,out float until)&&until>Time.unscaledTime&&!data.isDead.Value;
            // Fragile cars and the potato carrier wear a bomb; the potato bomb
            // shows its fuse and is rebuilt when the kind changes.
            if(fragile||carrier==id){
                bool hot=carrier==id;GameObject bomb;
                // The bomb is rebuilt when it is missing or when its kind no longer matches, shown
                // by whether it has a ChaosPotatoDisplay.
                if(!bombs.TryGetValue(id,out bomb)||!bomb||(bomb.GetComponent<ChaosPotatoDisplay>()!=null)!=hot){
                    if(bomb)UnityEngine.Object.Destroy(bomb);
                    bomb=ChaosVisual.Bomb(hot?"Hot Potato bomb":"Fragile bomb",hot?new Color(1f,.55f,.05f):new Color(.9f,.1f,.1f),hot);
                    bombs[id]=bomb;
                }
                if(hot){var dsp=bomb.GetComponent<ChaosPotatoDisplay>();if(dsp)dsp.SetRemaining(fuseEnd-Time.unscaledTime);}
                var controller=data.controller;
                Attach(bomb,controller.car,Vector3.up*(controller.SphereRadius+.34f),Vector3.one*.8f);
                bomb.SetActive(!hidden||data.IsOwner); // other clients see hidden cars normally
                if(fragile&&!cosmetics.ContainsKey(id)) cosmetics[id]=VisualMask.Cosmetic(controller);
            } else {
                // No bomb on this car any more: remove its bomb and cosmetic mask.
                DestroyPotatoVisual(id);
            }

            // Stealth masks the car itself rather than adding an extra model.
            if(hidden&&!camouflages.ContainsKey(id))
                camouflages[id]=VisualMask.Car(data.controller,data.IsOwner);
            else if(!hidden&&camouflages.TryGetValue(id,out var stealthMask)){
                stealthMask.Restore();camouflages.Remove(id);
            }
            if(camouflages.TryGetValue(id,out var activeStealth))activeStealth.Enforce();
            if(cosmetics.TryGetValue(id,out var activeCosmetic))activeCosmetic.Enforce();
            // Medic shield visual — green sphere on carried player.
            bool shielded; if(p.Rules.shields.TryGetValue(id,out shielded)&&shielded&&!data.isDead.Value){
                GameObject shield;if(!shieldVisuals.TryGetValue(id,out shield)||!shield){
                    shield=ChaosVisual.Shape(PrimitiveType.Sphere,"Medic shield",new Color(.3f,1f,.5f,.16f),Vector3.one);
                    shieldVisuals[id]=shield;
                }
                Attach(shield,data.controller.car,Vector3.zero,Vector3.one*(data.controller.SphereRadius*2.6f));
            } else if(shieldVisuals.TryGetValue(id,out var oldShield)){UnityEngine.Object.Destroy(oldShield);shieldVisuals.Remove(id);}
        }
        // Pads are told whether the potato has been used, so they can change how they look.
        foreach(var pad in pads.ToArray())if(pad)pad.Present(p.Rules.PotatoTriggered||carrier>=0);
        // All tether lines are hidden first; only links still valid below are shown again this
        // refresh.
        foreach(var line in tethers.Values)if(line)line.SetActive(false);
        if(!p.Rules.TeamsEnabled)return;
        // Each linked team is drawn as a chain in player order. A team of two gets
        // one segment; with LinkAll a larger team also closes the loop.
        foreach(var team in p.Rules.teams.GroupBy(x=>x.Value)){
                var chain=team.Select(x=>ChaosPlugin.Find(x.Key)).Where(x=>x&&x.controller&&!x.isDead.Value)
                    .OrderBy(x=>x.playerIndex.Value).ToArray();
                if(chain.Length<2)continue;
                // Example: three live linked cars with LinkAll give 3 segments, 0-1, 1-2 and 2-0.
                // Two cars give 1 segment; more than two without LinkAll give none.
                int segments=p.Rules.LinkAll&&chain.Length>2?chain.Length:chain.Length==2?1:0;
                for(int link=0;link<segments;link++){var aData=chain[link];var bData=chain[(link+1)%chain.Length];
                    int a=aData.playerIndex.Value,b=bData.playerIndex.Value;
                    if(!p.Links.CanPull(a,b))continue;
                    string key=team.Key+":"+Math.Min(a,b)+":"+Math.Max(a,b);
                    GameObject line;
                    if(!tethers.TryGetValue(key,out line)||!line){line=ChaosVisual.Line(Vector3.zero,Vector3.one,new Color(.3f,1f,.5f),.08f);tethers[key]=line;}
                    line.SetActive(true);ChaosVisual.PositionLine(line,aData.controller.car.position,bData.controller.car.position,.08f);
                }
            }
    }

    /// <summary>
    /// Reparents only when needed but resets local pose and scale every call.
    /// </summary>
    private static void Attach(GameObject visual,Transform car,Vector3 offset,Vector3 scale){
        if(visual.transform.parent!=car)visual.transform.SetParent(car,false);
        visual.transform.localPosition=offset;visual.transform.localRotation=Quaternion.identity;visual.transform.localScale=scale;
    }
    // Restore & forget a car's cosmetic mask.
    internal void ReleaseCosmetic(int id){
        VisualMask mask;
        if(cosmetics.TryGetValue(id,out mask)){mask.Restore();cosmetics.Remove(id);}
    }

    /// <summary>
    /// Every mask is restored before the dictionaries are cleared, so no car is left masked.
    /// </summary>
    private void RestoreMasks(){foreach(var mask in cosmetics.Values)mask.Restore();foreach(var mask in camouflages.Values)mask.Restore();cosmetics.Clear();camouflages.Clear();}

    /// <summary>
    /// Returns null if networking is not running or the ID is not spawned.
    /// </summary>
    private static Obstacle FindObstacle(ulong id){
        if(!Unity.Netcode.NetworkManager.Singleton||!Unity.Netcode.NetworkManager.Singleton.SpawnManager
            .SpawnedObjects.TryGetValue(id,out var network))return null;
        return network.GetComponent<Obstacle>();
    }

    /// <summary>
    /// Builds the status line for one player, parts joined by " · ". It is empty outside a round.
    /// </summary>
    internal string Hud(Player.PlayerData player){
        if(!p.Rules.RoundActive||!player)return"";
        int id=player.playerIndex.Value;var parts=new List<string>();
        // Blocked players show no modifier roles or links.
        if(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(id))parts.Add("NUH-UH · modifiers blocked");
        if(!CyvoLio.Expanded.ModifierImmunity.IsSuppressed(id)&&p.Rules.RolesEnabled&&p.Rules.roles.TryGetValue(id,out var r)){parts.Add(r.ToString());
            if(r==Role.Medic){bool has;parts.Add(p.Rules.shields.TryGetValue(id,out has)&&has?"Shield ready":"Shield spent");}
            if(r==Role.Camouflager||r==Role.Thief)parts.Add("Horn: ability");
        }
        // A charge limit of 0 shows ∞. The cooldown shows whole seconds rounded up and never below
        // 0.
        if(p.Rules.Has(id,3)){int used;p.cardCharges.TryGetValue(id,out used);int lim=p.Settings["MomentumCharges"];float ready;p.cardCooldown.TryGetValue(id,out ready);parts.Add("Honk theft: "+(lim==0?"∞":Math.Max(0,lim-used).ToString())+" / "+Math.Max(0,(int)Math.Ceiling(ready-Time.unscaledTime))+"s");}
        if(p.Rules.HasRole(id,Role.Thief)||p.Rules.HasRole(id,Role.Camouflager)){int used;p.charges.TryGetValue(id,out used);int lim=p.Settings["AbilityCharges"];float ready;p.cooldown.TryGetValue(id,out ready);parts.Add("Uses "+(lim==0?"∞":Math.Max(0,lim-used).ToString())+" / "+Math.Max(0,(int)Math.Ceiling(ready-Time.unscaledTime))+"s");}
        if(carrier==id)parts.Add("BOMB "+Math.Max(0,(int)Math.Ceiling(fuseEnd-Time.unscaledTime))+"s");
        if(!CyvoLio.Expanded.ModifierImmunity.IsSuppressed(id)&&p.Rules.TeamsEnabled&&p.Rules.teams.TryGetValue(id,out int lid))parts.Add(p.Rules.LinkAll?"Linked group ("+p.Rules.teams.Count+" drivers) · this race":"Linked pair "+(lid+1)+" · this race");
        return string.Join(" · ",parts.ToArray());
    }

    /// <summary>
    /// Sends a late joiner the host's current snapshot. Poses come first, then the potato with its
    /// remaining fuse, then trails, ability charges and active stealth, all tagged with the round
    /// epoch.
    /// </summary>
    internal void Join(ulong client,Action<ulong,ChaosPacket> send){
        foreach(var f in frames.Values)send(client,new ChaosPacket{kind="car",epoch=p.Rules.Epoch,
            player=f.id,position=f.position,velocity=f.velocity,rotation=f.rotation,radius=f.radius,dash=f.dash});
        send(client,new ChaosPacket{kind="potato",epoch=p.Rules.Epoch,player=carrier,
            amount=Mathf.Max(0,fuseEnd-Time.unscaledTime)});
        foreach(var trail in trails.Values)send(client,new ChaosPacket{kind="trail",epoch=p.Rules.Epoch,serial=trail.id,
            player=trail.owner,position=trail.a,velocity=trail.b});
        // Late joiners receive ability charges, cooldowns and active stealth.
        foreach(var item in p.charges)send(client,new ChaosPacket{kind="abilityused",epoch=p.Rules.Epoch,
            player=item.Key,card=1,other=item.Value,amount=p.cooldown.ContainsKey(item.Key)?Mathf.Max(0,p.cooldown[item.Key]-Time.unscaledTime):0});
        foreach(var item in p.cardCharges)send(client,new ChaosPacket{kind="abilityused",epoch=p.Rules.Epoch,
            player=item.Key,card=0,other=item.Value,amount=p.cardCooldown.ContainsKey(item.Key)?Mathf.Max(0,p.cardCooldown[item.Key]-Time.unscaledTime):0});
        foreach(var item in p.invisible.Where(x=>x.Value>Time.unscaledTime))send(client,new ChaosPacket{
            kind="camo",epoch=p.Rules.Epoch,player=item.Key,amount=item.Value-Time.unscaledTime});
        gateEvents.Join(client,send);
    }

    // Temporary gate obstacles are tracked so they can be removed with the round.
    internal bool SpawnGateTemporary(ObstacleDescription description,Player.PlayerData owner,
        Vector3 position,int tag=ChaosPlaced.TemporaryTag){
        // Only the host spawns, and only during a live race.
        if(!p.IsHost||!p.Rules.RoundActive||!p.Racing||!description||!description.prefab||!owner)return false;
        // The new obstacle is remembered only if the spawn returned an object.
        var spawned=description.Spawn(owner,position,Quaternion.identity,Vector3.one,true,tag);
        if(spawned)temporary.Add(spawned.NetworkObjectId);
        return spawned;
    }

    /// <summary>
    /// Only the host deletes the obstacles; every peer forgets the tracked IDs.
    /// </summary>
    internal void CleanTemporary(){
        if(p.IsHost)foreach(var id in temporary.ToArray()){
            var item=FindObstacle(id);
            if(item&&item.NetworkObject.IsSpawned)ObstacleManager.Delete(item);
        }
        temporary.Clear();
    }

    /// <summary>
    /// Ends a round. Masks are restored and boost limits reset before their dictionaries are
    /// cleared. With purge false, spawned temporaries are not deleted and their IDs are kept, so
    /// the ResetPlayers cleanup deletes them.
    /// </summary>
    internal void ClearRound(bool purge=true){
        ChaosFeedback.Clear();
        RestoreMasks();
        foreach(var o in echoes.Values.Concat(bombs.Values).Concat(tethers.Values).Concat(shieldVisuals.Values))if(o)UnityEngine.Object.Destroy(o);shieldVisuals.Clear();
        foreach(var t in trails.Values)if(t.visual)UnityEngine.Object.Destroy(t.visual);
        foreach(var item in originalBoost){var d=ChaosPlugin.Find(item.Key);if(d&&d.controller)d.controller.maxBoostCount=item.Value;}
        if(purge)CleanTemporary();
        gateEvents.Clear();
        frames.Clear();startFrames.Clear();history.Clear();echoes.Clear();bombs.Clear();tethers.Clear();trails.Clear();trailLast.Clear();
        pairLocks.Clear();gates.Clear();fragileSpent.Clear();dead.Clear();killedAt.Clear();
        originalBoost.Clear();dashGift.Clear();p.grace.Clear();p.invisible.Clear();
        // hostAt set to now makes the next host tick run immediately.
        carrier=-1;fuseEnd=0;forces.Clear();echoSent.Clear();hostAt=Time.unscaledTime;
        // Destroyed pads are skipped here and then removed from the list.
        foreach(var pad in pads.ToArray()){if(!pad){continue;}pad.previous.Clear();pad.SetGateSpent(false);}
        pads.RemoveAll(x=>!x);
    }

    /// <summary>
    /// Clears the round with purge, then destroys every remaining pad component.
    /// </summary>
    internal void Dispose(){
        ClearRound();
        foreach(var pad in pads.ToArray())if(pad)UnityEngine.Object.Destroy(pad);
        pads.Clear();
    }
}
}
