/*
 * Runs a racing round's extra systems: it keeps each driver's latest reported frame, spots jumps,
 * hoop passes, car-to-car collisions and pad stays, moves cargo between depots, and schedules
 * random hazards that are marked before they spawn. Driver motion enters through Frame and
 * broadcast packets through Event, while Tick does the periodic host work and redraws cargo on
 * every peer. Dash, DashImpact and Death fill per-driver stats from combat reports. End gathers
 * highlights and sets a short deadline; Tick then calls FlushRound, which appends the round report
 * to the match history and sends it out. Begin opens a round after ClearRound; MatchReset also
 * wipes match totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Game;
using Game.Levels;
using Obstacles;
using Player;
using Unity.Netcode;
using World;
using Object = UnityEngine.Object;
using LanleVo.ChaosSystems;
using CyvoLio.ExtendedCore;

namespace LanleVo.RaceWorkshop {
internal sealed class WorkshopWorld {
 /// <summary>
 /// Owning plugin; supplies settings, rules state, host and racing flags, and the Emit/Send packet
 /// channels used throughout.
 /// </summary>
 private readonly WorkshopPlugin p;
 internal readonly List<WorkshopObject>objects=new List<WorkshopObject>();
 /// <summary>
 /// Latest frame per player index; Alive, Near and cargo carrying all read positions and the
 /// previous position from here.
 /// </summary>
 private readonly Dictionary<int,WorkshopFrame>frames=new Dictionary<int,WorkshopFrame>();
 /// <summary>
 /// Per-player airborne state between takeoff and landing, used to score jumps and hoop passes.
 /// </summary>
 private readonly Dictionary<int,Flight>flights=new Dictionary<int,Flight>();
 private readonly Dictionary<int,GameObject>cargoVisuals=new Dictionary<int,GameObject>();
 private readonly Dictionary<int,GameObject>routes=new Dictionary<int,GameObject>();
 /// <summary>
 /// Pad stay state keyed "player:pad", created only once a driver first comes near a pad.
 /// </summary>
 private readonly Dictionary<string,PadSession>padCycles=new Dictionary<string,PadSession>();
 /// <summary>
 /// Last contact time per unordered driver pair, keyed "low:high", so one collision scores once per
 /// half second.
 /// </summary>
 private readonly Dictionary<string,float>collisions=new Dictionary<string,float>();
 private readonly Dictionary<int,SpawnWarning>warnings=new Dictionary<int,SpawnWarning>();
 /// <summary>
 /// Network ids of hazards spawned by the random spawner, counted against the caps and deleted by
 /// CleanTemporary.
 /// </summary>
 private readonly HashSet<ulong>temporary=new HashSet<ulong>();
 private readonly List<SpawnBurst>bursts=new List<SpawnBurst>();
 /// <summary>
 /// Pose of every relocated object, replayed to joining clients in Welcome and kept across rounds
 /// until MatchReset.
 /// </summary>
 private readonly Dictionary<ulong,Tuple<Vector3,Quaternion,Vector3>>relocated=new Dictionary<ulong,Tuple<Vector3,Quaternion,Vector3>>();
 private readonly Dictionary<ulong,float>gateLast=new Dictionary<ulong,float>();
 /// <summary>
 /// Last position seen per "gate:player", so a gate crossing is tested against the segment since
 /// that gate last checked the driver.
 /// </summary>
 private readonly Dictionary<string,Vector3>gatePrevious=new Dictionary<string,Vector3>();
 /// <summary>
 /// Match-long totals keyed by driver key rather than slot index, with the display name stored
 /// beside each key.
 /// </summary>
 private readonly Dictionary<string,DriverStats>match=new Dictionary<string,DriverStats>();
 private readonly Dictionary<string,string>matchNames=new Dictionary<string,string>();
 private readonly WorkshopMatchHistory history=new WorkshopMatchHistory();
 private readonly WorkshopHistoryTransfer historyTransfer=new WorkshopHistoryTransfer();
 private readonly WorkshopCombatRules combat=new WorkshopCombatRules();
 private readonly List<string>roundEvents=new List<string>();
 private readonly WorkshopAttackCredits directAttacks=new WorkshopAttackCredits();
 private readonly Dictionary<int,string>racerNames=new Dictionary<int,string>();
 private readonly Dictionary<int,string>racerKeys=new Dictionary<int,string>();
 /// <summary>
 /// One counter hands out both cargo ids and spawn warning ids, so the two never share a number
 /// within this world.
 /// </summary>
 private int nextId=1;
 private List<string>completedHighlights;
 private float finalizeAt;
 /// <summary>
 /// True only between End setting the deadline and that deadline passing, which lets late deaths
 /// still count.
 /// </summary>
 internal bool AcceptingFinalStats{get{return finalizeAt>0f&&Time.unscaledTime<=finalizeAt;}}
 internal string Highlights="";
 internal string Report="";
 internal readonly Dictionary<int,int>bonuses=new Dictionary<int,int>();
 internal readonly Dictionary<int,int>deliveryBonuses=new Dictionary<int,int>();
 private float start,hostAt,roadworksAt;
 /// <summary>
 /// Seconds since the round clock started, never negative; Clock can shift the start so Elapsed
 /// matches a given value.
 /// </summary>
 internal float Elapsed{get{return Mathf.Max(0f,Time.unscaledTime-start);}}
 internal WorkshopWorld(WorkshopPlugin plugin){p=plugin;}
 /// <summary>
 /// Drops motion state for a player who travelled by portal, so the jump does not read as movement.
 /// Gate keys end in ":player", which the suffix match relies on.
 /// </summary>
 internal void ForgetPortalTravel(int player){
  frames.Remove(player);flights.Remove(player);
  foreach(string key in gatePrevious.Keys.Where(k=>k.EndsWith(":"+player,StringComparison.Ordinal)).ToArray())gatePrevious.Remove(key);
 }
 internal void Clock(float elapsed){start=Time.unscaledTime-Mathf.Max(0f,elapsed);}
 internal WorkshopFrame Get(int id){WorkshopFrame f;return frames.TryGetValue(id,out f)?f:null;}
 /// <summary>
 /// Starts a round: clears the previous one, arms the first roadworks spawn one interval ahead, and
 /// creates one cargo for each placed pickup depot.
 /// </summary>
 internal void Begin(){
  ClearRound();Highlights="";start=Time.unscaledTime;roadworksAt=Time.unscaledTime+p.Settings["SpawnInterval"];
  // Drivers present at the start get a name and key now, so they appear in reports even with no
  // later events.
  foreach(var player in GameManager.Players.Where(x=>x)) RememberDriver(player);
  if(p.Rules.vertigo) p.Emit(new WorkshopPacket{kind="effectnotice",text="THE VERTIGO\nRace view rotated · Controls unchanged"});
  if(p.Rules.roadworks) p.Emit(new WorkshopPacket{kind="effectnotice",text="THE RANDOM ACTIVE\nRandom objects every "+p.Settings["SpawnInterval"]+"s · Marked for "+p.Settings["SpawnWarning"]+"s before spawning"});
  var roads=objects.Where(o=>o&&o.Placed&&o.kind==1).ToArray();
  foreach(var depot in objects.Where(o=>o&&o.Placed&&o.kind==0)) {
   // A nonzero result is an explicit depot link; zero means no link and the nearest delivery depot
   // is used instead.
   ulong linked=p.Depots.Destination(depot.obstacle.NetworkObjectId);
   // A linked destination still has to be at least CargoRouteMin away; otherwise the nearest
   // delivery depot past that distance is chosen. With no match the depot is skipped for this
   // round.
   var destination = linked!=0ul ? roads.FirstOrDefault(d=>d.obstacle.NetworkObjectId==linked && Vector3.Distance(d.transform.position,depot.transform.position)>=p.Settings["CargoRouteMin"])
    : roads.Where(d=>Vector3.Distance(d.transform.position,depot.transform.position)>=p.Settings["CargoRouteMin"]).OrderBy(d=>Vector3.Distance(d.transform.position,depot.transform.position)).FirstOrDefault();
   if(!destination){p.Note("Cargo pickup needs a delivery depot at least "+p.Settings["CargoRouteMin"]+"m away; it will wait until a future round.");continue;}
   // Kind is 0, 1 or 2 for parcel, crate or freight; the roll is 0 to 99, so a fragile chance of
   // 25 makes rolls 0 to 24 fragile.
   int kind=UnityEngine.Random.Range(0,3),roll=UnityEngine.Random.Range(0,100);bool fragile=roll<p.Settings["CargoFragileChance"];
   // Points come from the kind's setting plus the fragile bonus; the cargo starts in the Depot
   // state, 0.8 above the depot.
   var cargo=new CargoRecord{id=nextId++,kind=kind,points=(kind==0?p.Settings["CargoLightPoints"]:kind==1?p.Settings["CargoMediumPoints"]:p.Settings["CargoHeavyPoints"])+(fragile?p.Settings["CargoFragileBonus"]:0),origin=depot.obstacle.NetworkObjectId,destination=destination.obstacle.NetworkObjectId,fragile=fragile,state=CargoState.Depot,x=depot.transform.position.x,y=depot.transform.position.y+0.8f,z=depot.transform.position.z};
   p.Rules.cargo[cargo.id]=cargo;Publish(cargo);
  }
 }
 /// <summary>
 /// Stores a driver's reported frame on every peer; on the host it also tracks top speed, airtime,
 /// jump length, hoop passes and stunt bonuses.
 /// </summary>
 internal void Frame(WorkshopPacket packet){
  WorkshopFrame old;frames.TryGetValue(packet.player,out old);
  // A teleported frame must not manufacture velocity or a flight.
  bool reset=old!=null&&Vector3.Distance(old.position,packet.position)>40f;
  if(reset)flights.Remove(packet.player);
  var frame=new WorkshopFrame{id=packet.player,position=packet.position,previous=old!=null&&!reset?old.position:packet.position,velocity=packet.velocity,rotation=packet.rotation,ground=packet.ground,time=Time.unscaledTime};
  frames[frame.id]=frame;
  if(!p.Host)return;
  // Flight tracking stops for missing, dead or finished drivers, and a flight in progress is
  // discarded.
  var driver=WorkshopPlugin.Player(frame.id);
  if(!driver||driver.isDead.Value||driver.finishedRace.Value){flights.Remove(frame.id);return;}
  // The first frame seen for a player fixes the name and key used in reports for the rest of the
  // round.
  if(!racerNames.ContainsKey(frame.id)){racerNames[frame.id]=driver.DisplayNameRaw;racerKeys[frame.id]=DriverKey(driver);}
  var stats=p.Rules.Stats(frame.id);stats.topSpeed=Math.Max(stats.topSpeed,frame.velocity.magnitude);
  Flight flight;if(!flights.TryGetValue(frame.id,out flight)){flight=new Flight();flights[frame.id]=flight;}
  // Takeoff is the first frame that is not grounded; it records start time and origin and clears
  // hoops from any earlier flight.
  if(!frame.ground&&!flight.airborne){flight.airborne=true;flight.start=frame.time;flight.origin=frame.position;flight.hoops.Clear();}
  if(flight.airborne&&!frame.ground)foreach(var hoop in objects.Where(o=>o&&o.Placed&&o.kind==8)){
   // Both positions are moved into the hoop's local space, where the hoop plane is z = 0.
   Vector3 was=hoop.Area.InverseTransformPoint(frame.previous),now=hoop.Area.InverseTransformPoint(frame.position);
   // A change of sign in z means the segment crossed the plane; the factor was.z/(was.z-now.z)
   // finds the crossing, for example -1 and 3 give 0.25. After lowering y by 3, a point within 2
   // units of the local axis counts as through the hoop.
   if((was.z<0f)!=(now.z<0f)&&Mathf.Abs(was.z-now.z)>=0.001f){Vector3 through=Vector3.Lerp(was,now,was.z/(was.z-now.z));through.y-=3f;if(through.x*through.x+through.y*through.y<4f)flight.hoops.Add(hoop.obstacle.NetworkObjectId);}}
  if(flight.airborne&&frame.ground){
   flight.airborne=false;float duration=frame.time-flight.start;Vector3 delta=frame.position-flight.origin;float distance=new Vector2(delta.x,delta.z).magnitude;
   // A landing is level when the car's up vector dots above 0.75 with world up, vertical speed is
   // under 8, airtime under 20 seconds and total travel under 500 units.
   bool level=Vector3.Dot(frame.rotation*Vector3.up,Vector3.up)>0.75f&&Mathf.Abs(frame.velocity.y)<8f&&duration<20f&&Vector3.Distance(flight.origin,frame.position)<500f;
   stats.longestJump=Math.Max(stats.longestJump,distance);stats.longestAir=Math.Max(stats.longestAir,duration);
   // The stunt key snaps takeoff and landing to an 8-unit grid, so origin x 17 falls in cell 2;
   // repeating the same jump between the same cells gives the same key.
   if(p.Settings["Stunts"]==1){string key=Mathf.FloorToInt(flight.origin.x/8f).ToString()+","+Mathf.FloorToInt(flight.origin.z/8f)+">"+Mathf.FloorToInt(frame.position.x/8f)+","+Mathf.FloorToInt(frame.position.z/8f);
    bool changed=p.Rules.AddStunt(frame.id,key,duration,distance,level,p.Settings["StuntCap"]);
    // Hoops count only on a level landing after at least 0.2 seconds of flight, each under its own
    // "hoop:" key.
    if(level&&duration>=0.2f)foreach(var hoop in flight.hoops)changed|=p.Rules.AwardStunt(frame.id,"hoop:"+hoop,p.Settings["StuntCap"]);
    // A bonus packet goes out only when a stunt or hoop award changed the driver's totals.
    if(changed)p.Emit(new WorkshopPacket{kind="bonus",player=frame.id,number=p.Rules.PendingBonus(frame.id),card=stats.cargoPoints,other=stats.stuntPoints,text="Clean stunt bonus"});
   }
  }
 }
 /// <summary>
 /// A frame counts as alive only if its driver exists, is neither dead nor finished, and the frame
 /// is under 0.75 seconds old.
 /// </summary>
 private bool Alive(WorkshopFrame f){var player=WorkshopPlugin.Player(f.id);return player&&!player.isDead.Value&&!player.finishedRace.Value&&Time.unscaledTime-f.time<0.75f;}
 internal void Tick(){
  // Round finalization runs here once the deadline set by End has passed, even after the rules
  // have turned inactive.
  if(p.Host&&finalizeAt>0f&&Time.unscaledTime>=finalizeAt)FlushRound();
  // Cargo visuals are refreshed on every peer each tick; everything after this is host-only and
  // needs active rules and a running race.
  if(!p.Rules.active){PresentCargo();return;}
  PresentCargo();
  if(!p.Host||!p.Racing||Time.unscaledTime<hostAt)return;
  // Host work is throttled to one pass per 0.05 seconds.
  hostAt=Time.unscaledTime+.05f;
  var alive=frames.Values.Where(Alive).ToArray();
  foreach(var cargo in p.Rules.cargo.Values.ToArray()){
   if(cargo.state==CargoState.Carried){
    var holder=Get(cargo.owner);if(holder==null)continue;
    // Carried cargo takes its holder's last reported position, one unit higher, so it is correct
    // if dropped or republished.
    cargo.x=holder.position.x;cargo.y=holder.position.y+1f;cargo.z=holder.position.z;
    var d=WorkshopPlugin.Player(cargo.owner);if(!d||d.isDead.Value||d.finishedRace.Value){DropCargo(cargo.owner);continue;}
    var dest=objects.FirstOrDefault(o=>o&&o.Placed&&o.obstacle.NetworkObjectId==cargo.destination);
    // Delivery happens inside 2 units of the destination along the frame's swept segment, or
    // inside its mailbox. Once Deliver accepts it, the capped reward, a completion notice and a
    // bonus update are sent.
    if(dest&&(Near(holder,dest.transform.position,2f)||dest.InsideMailbox(holder.position))){int delivering=cargo.owner;if(cargo.Deliver(delivering,cargo.destination,WorkshopPlugin.Now)){int reward=p.Rules.DeliveryBonus(delivering,cargo.points,p.Settings["CargoBonusCap"]);Publish(cargo);PadComplete(delivering,cargo.destination,"Cargo delivered");p.Emit(new WorkshopPacket{kind="bonus",player=delivering,number=p.Rules.PendingBonus(delivering),card=p.Rules.Stats(delivering).cargoPoints,other=p.Rules.Stats(delivering).stuntPoints,text=reward>0?"Cargo delivered +"+reward:"Cargo delivered — round reward cap reached"});}}
   }else if(cargo.state==CargoState.Depot||cargo.state==CargoState.Dropped){
    // Drivers are tried nearest first, so the closest eligible driver gets the first chance to
    // claim loose cargo.
    foreach(var driver in alive.OrderBy(f=>Vector3.Distance(f.position,new Vector3(cargo.x,cargo.y,cargo.z)))) {
     // A driver already carrying cargo cannot pick up a second one.
     if(p.Rules.Carrying(driver.id)!=null)continue;
     // A swept hitbox around the cargo, wider than the model anchor. Only one
     // driver may claim it, and the cargo claim itself rejects a second driver.
     if(WorkshopMath.SegmentDistanceSquared(Point(new Vector3(cargo.x,cargo.y,cargo.z)),Point(driver.previous),Point(driver.position))>Math.Pow(1.7f+WorkshopPlugin.Player(driver.id).controller.SphereRadius,2))continue;
     bool collectingDepot = cargo.state==CargoState.Depot;
     // The first successful claim ends the search for this cargo; only a pickup from a depot
     // completes the depot's pad.
     if(cargo.Claim(driver.id,WorkshopPlugin.Now)){Publish(cargo);if(collectingDepot){PadComplete(driver.id,cargo.origin,"Cargo collected — take it to the delivery depot");} break;}
    }
   }
  }
  // Each unordered pair of live drivers is checked once; contact means centres closer than both
  // sphere radii plus 0.45.
  for(int a=0;a<alive.Length;a++)for(int b=a+1;b<alive.Length;b++){
   var one=alive[a];var two=alive[b];var d1=WorkshopPlugin.Player(one.id);var d2=WorkshopPlugin.Player(two.id);
   float contact=d1.controller.SphereRadius+d2.controller.SphereRadius+.45f;
   if(Vector3.Distance(one.position,two.position)>contact)continue;
   var key=Math.Min(one.id,two.id)+":"+Math.Max(one.id,two.id);float last;
   if(collisions.TryGetValue(key,out last)&&Time.unscaledTime-last<.5f)continue;
   // Closing speed is measured along the line between the cars from their relative velocity; only
   // a positive value, cars moving together, counts as an impact for both.
   collisions[key]=Time.unscaledTime;float close=(float)WorkshopMath.ClosingSpeed(Point(two.position-one.position),Point(one.velocity-two.velocity));
   if(close>0f){Impact(one.id,close);Impact(two.id,close);}
  }
  TickPads(alive);
  // Each timed roadworks spawn is scattered over the whole level; the next one is set a full
  // SpawnInterval after this one.
  if(p.Rules.roadworks&&Time.unscaledTime>=roadworksAt){roadworksAt=Time.unscaledTime+p.Settings["SpawnInterval"];Schedule(Vector3.zero,false);}
  // Gate Roadworks: exactly each crossing-driver's observed segment.
  if(p.Settings["GateRoadworks"]==1)Gates(alive);
  // Each gate burst schedules a spawn near its centre once per SpawnInterval until its count runs
  // out, then is removed.
  foreach(var burst in bursts.ToArray())if(Time.unscaledTime>=burst.at){Schedule(burst.center,true);burst.remaining--;burst.at=Time.unscaledTime+p.Settings["SpawnInterval"];if(burst.remaining<=0)bursts.Remove(burst);}
  // Spawn names are counted case-insensitively so one notice can report "Mine ×2" rather than two
  // lines.
  var announcements=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
  // Warnings past their due time either spawn or are skipped, but in both cases a warninggone
  // packet removes the marker everywhere.
  foreach(var item in warnings.Values.ToArray())if(Time.unscaledTime>=item.due){
   var description=p.Description(item.description);var owner=WorkshopPlugin.Player(item.owner);
   // Re-check at the actual spawn time: a car may have arrived under the
   // marker while it was visible.
   if(description&&owner&&ActiveTemporary()<p.Settings["SpawnCap"]&&ClearOfCars(item.position,Radius(description))){
    // The spawn carries the Temporary affix, which Death uses to deny kill credit for these
    // hazards.
    var spawned=description.Spawn(owner,item.position,item.rotation,Vector3.one,true,WorkshopObject.Temporary);
    if(spawned){temporary.Add(spawned.NetworkObjectId);string name=SpawnName(description);int count;announcements.TryGetValue(name,out count);announcements[name]=count+1;}
   }
   p.Emit(new WorkshopPacket{kind="warninggone",id=item.id});
  }
  // Names are sorted before joining so the notice text is the same whatever order the spawns
  // happened in.
  if(announcements.Count>0)p.Emit(new WorkshopPacket{kind="effectnotice",text="THE RANDOM\n"+string.Join("\n",announcements.OrderBy(pair=>pair.Key).Select(pair=>pair.Key+(pair.Value>1?" ×"+pair.Value:"")+" spawned"))});
 }
 /// <summary>
 /// Gives the HUD a readable hazard name: three fixed ids have set labels, then the localized
 /// display name, then the object name without "(Clone)".
 /// </summary>
 private static string SpawnName(ObstacleDescription description){
  // Keep cryptic IDs out of the HUD.
  if(description.id=="c68ee67e-4213-4716-8133-1d69dbb29eb1")return"Mine";
  if(description.id=="436e87b9-43e4-4b8b-8592-29f321c255c0")return"Axe";
  if(description.id=="f838685b-9dcb-42e8-a85a-beabccf2150d")return"Black hole";
  // A failed or blank localization lookup falls through to the object name instead of throwing.
  try{string value=description.displayName.GetLocalizedString();if(!string.IsNullOrWhiteSpace(value))return value;}catch(Exception){}
  return((UnityEngine.Object)description).name.Replace("(Clone)","").Trim();
 }
 /// <summary>
 /// Advances the stay timer for each refill pad (kind 2) and pit pad (kind 3) for each live driver,
 /// and keeps ticking sessions whose driver was not checked this pass.
 /// </summary>
 private void TickPads(WorkshopFrame[] alive){
  var seen=new HashSet<string>();
  foreach(var pad in objects.Where(o=>o&&o.Placed&&(o.kind==2||o.kind==3))){
   foreach(var driver in alive){
    var key=driver.id+":"+pad.obstacle.NetworkObjectId;
    // Refill pads use the swept 2-unit test; pit pads use the current position within 2.6 of a
    // point 0.7 above the pad.
    bool near=pad.kind==2 ? Near(driver,pad.transform.position,2f) : Vector3.Distance(driver.position,pad.transform.position+Vector3.up*.7f)<2.6f;
    PadSession entry;
    if(!padCycles.TryGetValue(key,out entry)){
     if(!near)continue;
     entry=new PadSession{player=driver.id,pad=pad.obstacle.NetworkObjectId};padCycles[key]=entry;
    }
    seen.Add(key);
    // Refill pads need no hold time and use RefillCooldown; pit pads use PitHold and PitCooldown.
    // Being stopped means speed under 1.
    double hold=pad.kind==3 ? p.Settings["PitHold"] : 0, cooldown=p.Settings[pad.kind==3 ? "PitCooldown" : "RefillCooldown"];
    // Cache the current settings for later ticks in which this driver is not checked.
    entry.hold=hold;entry.cooldown=cooldown;
    // Advance returns true when a cycle completes, which sends the refill packet with RefillCount.
    if(entry.cycle.Advance(WorkshopPlugin.Now,near,driver.velocity.magnitude<1f,hold,cooldown))p.Emit(new WorkshopPacket{kind=pad.kind==3?"pitrefill":"refilldash",player=driver.id,objectId=entry.pad,number=p.Settings["RefillCount"]});
    PublishPad(entry,(float)(entry.cycle.Stage==2?cooldown:hold));
   }
  }
  // Sessions with no live driver this pass, such as after death, get near set to false so their
  // cycle can reset or finish its cooldown.
  foreach(var pair in padCycles.Where(x=>!seen.Contains(x.Key)).ToArray()){var entry=pair.Value;entry.cycle.Advance(WorkshopPlugin.Now,false,false,entry.hold,entry.cooldown);PublishPad(entry,(float)(entry.cycle.Stage==2?entry.cooldown:entry.hold));}
 }
 /// <summary>
 /// Sends pad progress only when something changed: progress is cut into 20 steps (0.37 becomes 7),
 /// and an active stage is resent at most every 0.25 seconds.
 /// </summary>
 private void PublishPad(PadSession entry,float duration){
  int stage=entry.cycle.Stage,percent=(int)(entry.cycle.Progress*20);
  // The stage and percent start at -1 in PadSession, so the first call always sends.
  if(stage==entry.stage&&percent==entry.percent&&(stage==0||Time.unscaledTime-entry.sent<.25f))return;
  entry.stage=stage;entry.percent=percent;entry.sent=Time.unscaledTime;
  p.Emit(new WorkshopPacket{kind="padprogress",player=entry.player,objectId=entry.pad,card=stage,number=(float)entry.cycle.Progress,volume=duration});
 }
 /// <summary>
 /// Stage 3 at full progress marks the pad as finished for the display; the text is shown to the
 /// driver it names.
 /// </summary>
 private void PadComplete(int player,ulong id,string text){p.Emit(new WorkshopPacket{kind="padcomplete",player=player,objectId=id,card=3,number=1f,text=text});}
 private static WorkshopMath.Point Point(Vector3 v){return new WorkshopMath.Point(v.x,v.y,v.z);}
 /// <summary>
 /// The Steam id is used when nonzero, otherwise the network client id; the local index keeps
 /// players sharing one client apart.
 /// </summary>
 private static string DriverKey(PlayerData player){
  return (player.currentSteamId.Value!=0UL?player.currentSteamId.Value.ToString():player.OwnerClientId.ToString())+":"+player.LocalIndex;
 }
 /// <summary>
 /// Fixes a driver's name and key on first sight only, so later renames within the round do not
 /// split their report rows.
 /// </summary>
 private void RememberDriver(PlayerData player){
  if(!player)return;
  int id=player.playerIndex.Value;
  if(!racerKeys.ContainsKey(id)){racerKeys[id]=DriverKey(player);racerNames[id]=player.DisplayNameRaw;}
  p.Rules.Stats(id);
 }
 private string DriverName(int id){string name;return racerNames.TryGetValue(id,out name)?name:"Driver "+(id+1);}
 /// <summary>
 /// Each event line is prefixed with the round clock, for example 83.5 seconds gives "01:23.500 ·
 /// ".
 /// </summary>
 private void RecordEvent(string text){roundEvents.Add(FormatTime(Elapsed)+" · "+text);}
 // Counts an accepted dash attempt; actual hits are counted in DashImpact.
 internal void Dash(PlayerData player,int serial){
  if(!p.Host||!p.Rules.active||!p.Racing||!player||player.isDead.Value||player.finishedRace.Value)return;
  RememberDriver(player);
  // The combat rules decide whether this dash serial is a new accepted attempt; repeats do not add
  // to the count.
  if(combat.Dash(player.playerIndex.Value,serial,Time.unscaledTimeAsDouble)){
   p.Rules.Stats(player.playerIndex.Value).dashes++;
  }
 }
 // Host only: a dash that reached another player, counted once per accepted hit.
 internal void DashImpact(PlayerData attacker,PlayerData victim){
  if(!p.Host||!p.Rules.active||!p.Racing||!attacker||!victim||attacker.isDead.Value||victim.isDead.Value)return;
  // The combat rules reject repeat or late hits before any stat changes, so each accepted hit adds
  // once to both drivers.
  if(!combat.Hit(attacker.playerIndex.Value,victim.playerIndex.Value,Time.unscaledTimeAsDouble))return;
  RememberDriver(attacker);RememberDriver(victim);
  p.Rules.Stats(attacker.playerIndex.Value).dashHits++;
  p.Rules.Stats(victim.playerIndex.Value).hitsReceived++;
  RecordEvent(DriverName(attacker.playerIndex.Value)+" dash-hit "+DriverName(victim.playerIndex.Value));
 }
 // Returns a token that later credits a death to this attacker; 0 when not allowed.
 internal int AuthorizeAttack(int attacker,string cause){
  // No token is issued unless this peer is host, the rules are active and the attacker index
  // resolves to a player.
  if(!p.Host||!p.Rules.active||!WorkshopPlugin.Player(attacker))return 0;
  return directAttacks.Authorize(attacker,cause);
 }
 internal void Death(PlayerData victim,int serial,ulong sourceId,int lives,int attackToken){
  // Deaths are counted during the round and inside the short window after End; combat.Death
  // refuses a serial it has already seen.
  if(!p.Host||(!p.Rules.active&&!AcceptingFinalStats)||!victim||!combat.Death(victim.playerIndex.Value,serial))return;
  RememberDriver(victim);
  int target=victim.playerIndex.Value;p.Rules.Stats(target).deaths++;
  // A source id of ulong.MaxValue means the death came from no obstacle.
  var source=sourceId==ulong.MaxValue?null:WorkshopRelocate.Obstacle(sourceId);
  // Obstacles carrying the excluded affixes (such as random spawns) credit no attacker.
  var attacker=source&&source.affixIndex.Value!=WorkshopObject.Temporary && source.affixIndex.Value!=ChaosPlaced.TemporaryTag?source.playerInfos:null;
  string cause="Owned weapon/trap";int consumedSource=0;string consumedCause=null;
  // With no source obstacle, a matching token from AuthorizeAttack names the attacker and the
  // cause instead.
  if(!source&&directAttacks.Consume(attackToken,target,out consumedSource,out consumedCause)){attacker=WorkshopPlugin.Player(consumedSource);cause=consumedCause;}
  // Only a confirmed owned weapon/trap or a verified attack earns credit.
  if(attacker&&attacker!=victim){RememberDriver(attacker);var addressed=p.Rules.Stats(attacker.playerIndex.Value);addressed.kills++;if(lives<=0)addressed.eliminations++;RecordEvent(DriverName(attacker.playerIndex.Value)+" destroyed "+DriverName(target)+" · "+cause+" · "+Math.Max(0,lives)+" lives left");}
  else RecordEvent(DriverName(target)+" lost a life · "+(attacker==victim?"Own trap":"No confirmed attacker")+" · "+Math.Max(0,lives)+" lives left");
 }
 /// <summary>
 /// Sends the whole current report to one client in numbered parts: id is the history revision,
 /// other the part index and card the part count.
 /// </summary>
 internal void SendHistory(ulong client){
  if(history.Revision==0)return;
  var packets=WorkshopHistoryTransfer.Split(Report);
  for(int i=0;i<packets.Length;i++)p.Send(client,new WorkshopPacket{kind="historypart",id=history.Revision,other=i,card=packets.Length,text=packets[i]});
 }
 internal void ReceiveHistory(WorkshopPacket packet){
  string complete;
  // Only clients rebuild the report; the host already holds its own copy.
  if(!p.Host&&historyTransfer.Accept(packet.id,packet.other,packet.card,packet.text,out complete))Report=complete;
 }
 private void PublishHistory(){
  if(history.Revision==0)return;
  var packets=WorkshopHistoryTransfer.Split(Report);
  for(int i=0;i<packets.Length;i++)p.Emit(new WorkshopPacket{kind="historypart",id=history.Revision,other=i,card=packets.Length,text=packets[i]});
 }
 /// <summary>
 /// Formats seconds as minutes and seconds with milliseconds; negative or non-finite input, used
 /// for no time, prints a dash.
 /// </summary>
 private static string FormatTime(double seconds){
  if(seconds<0||!WorkshopRules.Finite(seconds))return "—";
  return((int)(seconds/60)).ToString("00")+":"+(seconds%60).ToString("00.000");
 }
 internal string StatKey(int id){string key;return racerKeys.TryGetValue(id,out key)?key:null;}
 // A stored index is trusted only while its driver key still matches the player.
 internal PlayerData StatDriver(int id){
  var player=WorkshopPlugin.Player(id);string key;
  if(!player||!racerKeys.TryGetValue(id,out key)||key!=DriverKey(player))return null;
  return player;
 }
 /// <summary>
 /// Cargo and highlight points always count; stunt points count only when FinishForStunts is off or
 /// the matched driver finished.
 /// </summary>
 internal int ActualBonus(int id){var stats=p.Rules.Stats(id);var driver=StatDriver(id);return stats.cargoPoints+stats.highlightPoints+(p.Settings["FinishForStunts"]==0||(driver&&driver.finishedRace.Value)?stats.stuntPoints:0);}
 /// <summary>
 /// True when the segment from the previous to the current position passes within radius of a point
 /// 0.7 above pos.
 /// </summary>
 private static bool Near(WorkshopFrame f,Vector3 pos,float radius){return WorkshopMath.SegmentDistanceSquared(Point(pos+Vector3.up*.7f),Point(f.previous),Point(f.position))<radius*radius;}
 /// <summary>
 /// Packs a cargo record into a packet: card is the kind, other the points, objectId the origin,
 /// target the destination; Event reverses this mapping on clients.
 /// </summary>
 private WorkshopPacket CargoPacket(CargoRecord c){return new WorkshopPacket{kind="cargo",epoch=p.Rules.epoch,id=c.id,card=c.kind,other=c.points,player=c.owner,objectId=c.origin,target=c.destination,fragile=c.fragile,cargoState=(int)c.state,position=new Vector3(c.x,c.y,c.z)};}
 private void Publish(CargoRecord cargo){p.Emit(CargoPacket(cargo));}
 /// <summary>
 /// Lets the host resend every cargo record, for example to bring peers back in line.
 /// </summary>
 internal void SyncCargo(){
  // Republish each cargo record.
  if(!p.Host||!p.Rules.active)return;
  foreach(var cargo in p.Rules.cargo.Values.ToArray())Publish(cargo);
 }
 internal void Impact(int player,float closing){
  // A hard impact may knock a carried cargo loose or destroy it.
  if(!p.Host||!p.Rules.active||!p.Racing)return;
  // The hardest impact is recorded even when the driver carries nothing.
  var entry=p.Rules.Stats(player);entry.hardestImpact=Math.Max(entry.hardestImpact,closing);
  var cargo=p.Rules.Carrying(player);if(cargo==null)return;
  var frame=Get(player);if(frame!=null){cargo.x=frame.position.x;cargo.y=frame.position.y+.5f;cargo.z=frame.position.z;}
  // The break threshold is kept at least one above the drop threshold, so with drop 10 and break 8
  // the cargo breaks only from 11.
  float threshold=Mathf.Max(p.Settings["CargoDrop"]+1,p.Settings["CargoBreak"]);
  if(cargo.Impact(closing,WorkshopPlugin.Now,p.Settings["CargoDrop"],threshold,p.Settings["CargoLockout"])){
   // Dropped cargo is moved to the floor below within 12 units of a point 3 above it; with no
   // floor it is destroyed rather than left floating.
   if(cargo.state==CargoState.Dropped){RaycastHit hit;if(Physics.Raycast(new Vector3(cargo.x,cargo.y+3,cargo.z),Vector3.down,out hit,12f,(int)GameManager.instance.floorLayer,QueryTriggerInteraction.Ignore)){cargo.x=hit.point.x;cargo.y=hit.point.y+.5f;cargo.z=hit.point.z;}else cargo.state=CargoState.Destroyed;}
   Publish(cargo);p.Emit(new WorkshopPacket{kind="notice",player=player,text=cargo.state==CargoState.Destroyed?"Cargo destroyed — no bonus":"Cargo dropped — anyone can collect it"});
  }
 }
 /// <summary>
 /// Releases carried cargo at the driver's last position, applying the pickup lockout, then settles
 /// it on the floor or destroys it if none is within 25 units.
 /// </summary>
 internal void DropCargo(int player){
  var cargo=p.Rules.Carrying(player);if(cargo==null)return;
  var frame=Get(player);if(frame!=null){cargo.x=frame.position.x;cargo.y=frame.position.y;cargo.z=frame.position.z;}
  cargo.Drop(WorkshopPlugin.Now,p.Settings["CargoLockout"]);
  RaycastHit hit;
  if(Physics.Raycast(new Vector3(cargo.x,cargo.y+3f,cargo.z),Vector3.down,out hit,25f,(int)GameManager.instance.floorLayer,QueryTriggerInteraction.Ignore)){cargo.x=hit.point.x;cargo.y=hit.point.y+.5f;cargo.z=hit.point.z;}
  else cargo.state=CargoState.Destroyed;
  Publish(cargo);
 }
 // Carried cargo slows the car according to its weight.
 internal void Penalty(SphereCarController car){
  if(!p.Rules.active||!car||!car.player)return;var cargo=p.Rules.Carrying(car.player.playerIndex.Value);if(cargo==null)return;
  // Weight is 1 for a parcel up to 3 for freight; acceleration loss is capped at 60% and top speed
  // loss at 45%. With CargoAccel 15, freight cuts speed by 45%.
  int weight=cargo.kind+1;
  car.speed*=1f-Mathf.Min(.6f,p.Settings["CargoAccel"]*weight/100f);
  car.maxSpeed*=1f-Mathf.Min(.45f,p.Settings["CargoSpeed"]*weight/100f);
 }
 /// <summary>
 /// Builds, moves and removes cargo markers on each peer from the cargo records; delivered,
 /// destroyed or inactive cargo loses both its marker and its route pillar.
 /// </summary>
 private void PresentCargo(){
  foreach(var cargo in p.Rules.cargo.Values){
   if(!p.Rules.active||cargo.state==CargoState.Destroyed||cargo.state==CargoState.Delivered){if(cargoVisuals.TryGetValue(cargo.id,out var old)){Object.Destroy(old);cargoVisuals.Remove(cargo.id);}if(routes.TryGetValue(cargo.id,out var route)){Object.Destroy(route);routes.Remove(cargo.id);}continue;}
   GameObject visual;
   if(!cargoVisuals.TryGetValue(cargo.id,out visual)||!visual){
    // Marker size grows with kind: 0.6, 0.8 or 1.0 units, with fragile cargo in red.
    visual=WorkshopVisual.Shape(PrimitiveType.Cube,cargo.fragile?"Fragile cargo":"Cargo",cargo.fragile?new Color(1,.3f,.2f):new Color(.7f,.45f,.15f),Vector3.one*(.6f+cargo.kind*.2f));
    cargoVisuals[cargo.id]=visual;
    var label=new GameObject("Cargo value");label.transform.SetParent(visual.transform,false);label.transform.localPosition=Vector3.up;
    var text=label.AddComponent<TextMeshPro>();text.fontSize=3;text.alignment=TextAlignmentOptions.Center;text.rectTransform.sizeDelta=new Vector2(5,2);text.text=(cargo.kind==0?"PARCEL":cargo.kind==1?"CRATE":"FREIGHT")+" +"+cargo.points+(cargo.fragile?" / FRAGILE":"");
   }
   // A carried cargo follows its driver's car; otherwise it sits at its recorded position.
   var holder=WorkshopPlugin.Player(cargo.owner);
   // Carried cargo sits above and behind the car, offset by the car's sphere radius, and turns
   // with it.
   if(cargo.state==CargoState.Carried&&holder&&holder.controller)
    visual.transform.SetPositionAndRotation(holder.controller.car.position+holder.controller.car.up*(holder.controller.SphereRadius+.8f)-holder.controller.car.forward*(holder.controller.SphereRadius*.8f),holder.controller.car.rotation);
   else
    visual.transform.position=new Vector3(cargo.x,cargo.y,cargo.z);
   // Only the carrying driver's own peer sees a pillar 3 units above the destination; it is
   // removed once that no longer holds.
   if(cargo.state==CargoState.Carried&&holder&&holder.IsOwner){var destination=WorkshopRelocate.Obstacle(cargo.destination);if(destination){if(!routes.TryGetValue(cargo.id,out var route)){route=WorkshopVisual.Shape(PrimitiveType.Cylinder,"Your cargo destination",new Color(1,.85f,.1f,.6f),new Vector3(.35f,2,.35f));routes[cargo.id]=route;}route.transform.position=destination.transform.position+Vector3.up*3f;}}
   else if(routes.TryGetValue(cargo.id,out var obsolete)){Object.Destroy(obsolete);routes.Remove(cargo.id);}
  }
 }
 /// <summary>
 /// Starts roadworks bursts when a driver crosses a placed chaos gate, tested on the segment since
 /// that gate last saw the driver.
 /// </summary>
 private void Gates(WorkshopFrame[] drivers){
  // Only activated Chaos Gates count.
  if(!ChaosPlugin.Instance)return;
  foreach(var gate in Object.FindObjectsOfType<Obstacle>().Where(o=>o&&o.affixIndex.Value==ChaosPlaced.GateTag&&o.state==Obstacle.ObstacleState.PLACED_BY_PLAYER)){
   foreach(var driver in drivers){
    // The stored position is replaced on every pass, so the next test starts where this one ended.
    string key=gate.NetworkObjectId+":"+driver.id;Vector3 previous;if(!gatePrevious.TryGetValue(key,out previous))previous=driver.previous;gatePrevious[key]=driver.position;
    var player=WorkshopPlugin.Player(driver.id);float last;
    // A gate waits SpawnInterval times GateBursts after its last burst before it can start
    // another.
    if(player&&player.controller&&WorkshopCompatibility.GateCrossed(gate,previous,driver.position,player.controller.SphereRadius)&&(!gateLast.TryGetValue(gate.NetworkObjectId,out last)||Time.unscaledTime-last>=p.Settings["SpawnInterval"]*p.Settings["GateBursts"])){
     // Only one crossing in four starts a burst; a failed roll leaves the cooldown untouched, so
     // the next crossing tries again.
     if(UnityEngine.Random.Range(0,4)!=0)continue;
     // The burst's first spawn is due at once, centred on where the driver crossed.
     gateLast[gate.NetworkObjectId]=Time.unscaledTime;bursts.Add(new SpawnBurst{remaining=p.Settings["GateBursts"],at=Time.unscaledTime,center=driver.position});
     p.Emit(new WorkshopPacket{kind="gatefeedback",player=driver.id,text="CHAOS GATE · Roadworks burst started!"});
    }
   }
  }
 }
 /// <summary>
 /// Builds the list of hazards random roadworks may spawn, from the three main hazards and the
 /// filtered allowed obstacles, depending on SpawnPool.
 /// </summary>
 private List<ObstacleDescription> Pool(){
  var manager=ObstacleManager.instance;var result=new List<ObstacleDescription>();if(!manager)return result;
  // SpawnPool 0 uses only the enabled main hazards, 1 only the filtered
  // allowed obstacles, 2 both.
  string[] protectedIds={"c68ee67e-4213-4716-8133-1d69dbb29eb1","436e87b9-43e4-4b8b-8592-29f321c255c0","f838685b-9dcb-42e8-a85a-beabccf2150d"};
  string[] mainSettings={"SpawnMines","SpawnAxes","SpawnBlackHoles"};
  // Each main hazard is added only if its own setting is 1 and its description has a prefab.
  if(p.Settings["SpawnPool"]!=1)for(int i=0;i<protectedIds.Length;i++){var description=p.Description(protectedIds[i]);if(p.Settings[mainSettings[i]]==1&&description&&description.prefab)result.Add(description);}
  if(p.Settings["SpawnPool"]!=0)foreach(var description in manager.allowedObstacleDescriptions){
   // Modifiers, core cards, entries with no affix list and entries with no prefab are left out.
   if(!description||!description.prefab||description.type==ObstacleType.Modifier||CoreCards.Find((string)description.id)!=null||description.allowedAffixes==null)continue;
   string id=description.id.ToString();if(id.StartsWith("a26dc2d4")||id.StartsWith("fe17a165"))continue;
   // Names and components that suggest deleting, swapping, checkpoints, finishes, spawning, lasers
   // or teleports are excluded.
   string lower=description.name.ToLowerInvariant();if(lower.Contains("delete")||lower.Contains("swap")||lower.Contains("checkpoint")||lower.Contains("finish")||lower.Contains("modifier")||lower.Contains("spawn")||lower.Contains("laser")||lower.Contains("teleport")||description.prefab.GetComponent<ObstacleDelete>())continue;
   if(description.prefab.GetComponentsInChildren<MonoBehaviour>(true).Any(b=>b&&(b.GetType().Name.Contains("Kill")||b.GetType().Name.Contains("Modifier")||b.GetType().Name.Contains("Checkpoint")||b.GetType().Name.Contains("Spawn")||b.GetType().Name.Contains("Teleport"))))continue;
   if(description.bodyBodyType.ToString()!="RigidBody"&&description.bodyBodyType.ToString()!="Animated"&&description.id!="bed8133d-50d9-43f9-a313-d5331e2727a6")continue; // leave only rigid/animated bodies and one listed card
   result.Add(description);
  }
  // Distinct stops a description listed in both sources from being chosen twice as often.
  return result.Distinct().ToList();
 }
 /// <summary>
 /// Picks up to SpawnCount random floor points and sends a warning for each; pending warnings count
 /// toward both the live cap and the round limit.
 /// </summary>
 private void Schedule(Vector3 center,bool nearby){
  if(ActiveTemporary()+warnings.Count>=p.Settings["SpawnCap"]||temporary.Count+warnings.Count>=p.Settings["SpawnRoundLimit"]||!LevelManager.instance||!LevelManager.instance.levelDefinition)return;
  var pool=Pool();if(pool.Count==0)return;
  var tiles=LevelManager.instance.levelDefinition.tiles.Where(t=>t).ToArray();if(tiles.Length==0)return;
  // The first present player is named as owner of every spawn, which Spawn later needs.
  var driver=GameManager.Players.FirstOrDefault(x=>x);if(!driver)return;
  // Each spawn gets up to 25 tries, and a spot that fails any check just moves on to the next try.
  for(int i=0;i<p.Settings["SpawnCount"]&&ActiveTemporary()+warnings.Count<p.Settings["SpawnCap"]&&temporary.Count+warnings.Count<p.Settings["SpawnRoundLimit"];i++)for(int attempt=0;attempt<25;attempt++){
   // A nearby spawn only accepts tiles within 35 units of the burst centre.
   var tile=tiles[UnityEngine.Random.Range(0,tiles.Length)];if(nearby&&Vector3.Distance(tile.transform.position,center)>35f)continue;
   // The ray starts 15 units above a point up to 6 units from the tile centre and looks 40 units
   // down for floor.
   RaycastHit hit;if(!Physics.Raycast(tile.transform.position+new Vector3(UnityEngine.Random.Range(-6f,6f),15,UnityEngine.Random.Range(-6f,6f)),Vector3.down,out hit,40f,(int)GameManager.instance.floorLayer,QueryTriggerInteraction.Ignore))continue;
   if(hit.collider.GetComponentInParent<Obstacle>())continue;  // skip a built object
   var description=pool[UnityEngine.Random.Range(0,pool.Count)];float radius=Radius(description);
   if(!ObstacleManager.IsObstaclePositionValidBounds(hit.point,radius)||!ClearOfCars(hit.point,radius))continue;
   // Spots within 10 units of the start or finish line are rejected.
   var level=LevelManager.instance.levelDefinition;if(level.startLine&&Vector3.Distance(hit.point,level.startLine.transform.position)<10f)continue;if(level.finishLine&&Vector3.Distance(hit.point,level.finishLine.transform.position)<10f)continue;
   // The marker sits 0.2 above the surface along its normal and is tilted to match the slope;
   // number is the warning time in seconds.
   int id=nextId++;p.Emit(new WorkshopPacket{kind="warning",id=id,player=driver.playerIndex.Value,text=description.id.ToString(),position=hit.point+hit.normal*.2f,rotation=Quaternion.FromToRotation(Vector3.up,hit.normal),number=p.Settings["SpawnWarning"]});
   break;
  }
 }
 /// <summary>
 /// Counts spawned hazards that still exist and are not destroyed.
 /// </summary>
 private int ActiveTemporary(){return temporary.Count(id=>{var o=WorkshopRelocate.Obstacle(id);return o&&!o.Destroyed;});}
 private bool ClearOfCars(Vector3 point,float radius){return !frames.Values.Where(Alive).Any(f=>Vector3.Distance(f.position,point)<radius+2f);}      // no spawn near a live racer
 /// <summary>
 /// Clearance radius for a hazard: a base of 1, 4 or 12 by id, raised to the farthest box collider
 /// corner from the prefab origin, capped at 40. A 2-unit cube at the origin reaches about 1.73.
 /// </summary>
 private static float Radius(ObstacleDescription description){
  float radius=description.id=="436e87b9-43e4-4b8b-8592-29f321c255c0"?4f:description.id=="f838685b-9dcb-42e8-a85a-beabccf2150d"?12f:1f;
  foreach(var box in description.prefab.GetComponentsInChildren<BoxCollider>(true)){
   var half=box.size*.5f;
   for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2)
    radius=Mathf.Max(radius,Vector3.Distance(box.transform.TransformPoint(box.center+Vector3.Scale(half,new Vector3(x,y,z))),description.prefab.transform.position));
  }
  return Mathf.Min(40f,radius);
 }
 /// <summary>
 /// Applies a broadcast packet on this peer, choosing the action from packet.kind; pad, refill and
 /// gate packets are ignored unless rules are active and a race is running.
 /// </summary>
 internal void Event(WorkshopPacket packet){
  if(packet.kind=="effectnotice"){if(p.Rules.active)ChaosFeedback.NotifyLatest("random",packet.text);return;}
  if((packet.kind=="refilldash"||packet.kind=="pitrefill"||packet.kind=="gatefeedback")&&(!p.Rules.active||!p.Racing))return;
  if(packet.kind=="padprogress"||packet.kind=="padcomplete"){
   // The pad is looked up by network id, so a packet for a pad that is not placed here is ignored.
   if(!p.Rules.active||!p.Racing)return;var pad=objects.FirstOrDefault(o=>o&&o.obstacle&&o.obstacle.NetworkObjectId==packet.objectId);
   if(pad&&pad.progress)pad.progress.Receive(packet);
   if(pad&&packet.kind=="padcomplete")pad.MailboxDelivered();
   var driver=WorkshopPlugin.Player(packet.player);if(packet.kind=="padcomplete"&&driver&&driver.IsOwner)WorkshopOverlay.Notice(packet.text);
   return;
  }
  if(packet.kind=="gatefeedback"){WorkshopCompatibility.GateFeedback(packet.player,packet.text);return;}
  if(packet.kind=="cargo"){
   if(p.Host)return;
   // Client-side validation: a positive id, kind 0 to 2, a known state and a valid position, else
   // the packet is dropped.
   if(packet.id<=0||packet.card<0||packet.card>2||packet.cargoState<0||packet.cargoState>(int)CargoState.Destroyed||!WorkshopPlugin.Valid(packet.position))return;
   p.Rules.cargo[packet.id]=new CargoRecord{id=packet.id,kind=packet.card,points=packet.other,owner=packet.player,origin=packet.objectId,destination=packet.target,fragile=packet.fragile,state=(CargoState)packet.cargoState,x=packet.position.x,y=packet.position.y,z=packet.position.z};
   PresentCargo();return;
  }
  // Bonus packets store total pending bonus and cargo points per player for display; the text is
  // shown as a notice.
  if(packet.kind=="bonus"||packet.kind=="notice"){if(packet.kind=="bonus"){bonuses[packet.player]=Mathf.RoundToInt(packet.number);deliveryBonuses[packet.player]=packet.card;}WorkshopOverlay.Notice(packet.text);return;}
  var driverObject=WorkshopPlugin.Player(packet.player);
  // Only the owning peer applies a dash refill: boost phase drops by the refill count but not
  // below 0 (3 minus 2 gives 1), and the private _canBoost flag is set again by reflection.
  if(packet.kind=="refilldash"){if(driverObject&&driverObject.IsOwner&&driverObject.controller){var car=driverObject.controller;car.boostPhase=Mathf.Max(0,car.boostPhase-Mathf.RoundToInt(packet.number));AccessTools.Field(typeof(SphereCarController),"_canBoost").SetValue(car,car.maxBoostCount>0&&car.boostPhase<=car.maxBoostCount);WorkshopOverlay.Notice("Dash refill complete");}return;}
  if(packet.kind=="pitrefill"){WorkshopCompatibility.Refill(packet.player);if(driverObject&&driverObject.IsOwner)WorkshopOverlay.Notice("Pit stop: refill complete");return;}
  if(packet.kind=="warning"){
   // A warning id already known is ignored, so a resend such as Welcome's does not make a second
   // marker.
   if(warnings.ContainsKey(packet.id))return;
   // The due time is local: now plus the seconds in number.
   var item=new SpawnWarning{id=packet.id,owner=packet.player,description=packet.text,position=packet.position,rotation=packet.rotation,due=Time.unscaledTime+packet.number};
   var description=p.Description(item.description);
   // A translucent copy of the prefab shows what is coming; a sphere when the prefab is unknown.
   item.visual=description&&description.prefab?WorkshopVisual.Clone(description.prefab.gameObject,"Roadworks warning",new Color(1,.5f,.1f,.3f),true):WorkshopVisual.Shape(PrimitiveType.Sphere,"Roadworks warning",new Color(1,.5f,.1f,.3f),Vector3.one*2);
   item.visual.transform.SetPositionAndRotation(item.position,item.rotation);
   warnings[item.id]=item;return;
  }
  if(packet.kind=="warninggone"){SpawnWarning item;if(warnings.TryGetValue(packet.id,out item)){Object.Destroy(item.visual);warnings.Remove(packet.id);}return;}
  if(packet.kind=="relocatedpose"){RememberMove(packet.objectId,packet.position,packet.rotation,packet.scale);return;}
 }
 internal void RememberMove(ulong id,Vector3 position,Quaternion rotation,Vector3 scale){
  relocated[id]=Tuple.Create(position,rotation,scale);WorkshopRelocate.Pose(id,position,rotation,scale);
 }
 // Sends the current round state to a joining client.
 internal void Welcome(ulong client){
  foreach(var cargo in p.Rules.cargo.Values)p.Send(client,CargoPacket(cargo));
  foreach(var bonus in p.Rules.stats)p.Send(client,new WorkshopPacket{kind="bonus",epoch=p.Rules.epoch,player=bonus.Key,number=p.Rules.PendingBonus(bonus.Key),card=bonus.Value.cargoPoints,other=bonus.Value.stuntPoints,text=""});
  foreach(var item in warnings.Values)p.Send(client,new WorkshopPacket{kind="warning",epoch=p.Rules.epoch,id=item.id,player=item.owner,text=item.description,position=item.position,rotation=item.rotation,number=Mathf.Max(0,item.due-Time.unscaledTime)});
  foreach(var item in relocated)p.Send(client,new WorkshopPacket{kind="relocatedpose",epoch=p.Rules.epoch,objectId=item.Key,position=item.Value.Item1,rotation=item.Value.Item2,scale=item.Value.Item3});
 }
 // Collects the round highlights and rewards; Tick finalizes the round shortly after.
 internal void End(){
  string Name(int id){string name;return racerNames.TryGetValue(id,out name)?name:"Driver "+(id+1);}
  // Each award adds HighlightReward, but a driver's highlight points never pass HighlightCap.
  void Reward(int id){var value=p.Rules.Stats(id);value.highlightPoints=Mathf.Min(p.Settings["HighlightCap"],value.highlightPoints+p.Settings["HighlightReward"]);}
  if(finalizeAt>0f || history.Contains(p.Rules.epoch))return;
  foreach(var player in GameManager.Players.Where(x=>x))RememberDriver(player);
  var stats=p.Rules.stats.ToArray();var report=new List<string>();
  if(p.Settings["Highlights"]==1&&stats.Length>0){
   var best=stats.OrderByDescending(x=>x.Value.longestJump).First();if(best.Value.longestJump>2){report.Add("Longest jump: "+Name(best.Key)+" — "+best.Value.longestJump.ToString("0.0")+"m");Reward(best.Key);}
   var hit=stats.OrderByDescending(x=>x.Value.hardestImpact).First();if(hit.Value.hardestImpact>2){report.Add("Biggest impact: "+Name(hit.Key)+" — "+hit.Value.hardestImpact.ToString("0.0")+"m/s");Reward(hit.Key);}
   // Top speed is stored in metres per second and shown in km/h by multiplying by 3.6.
   var fast=stats.OrderByDescending(x=>x.Value.topSpeed).First();report.Add("Top speed: "+Name(fast.Key)+" — "+(fast.Value.topSpeed*3.6).ToString("0")+"km/h");if(fast.Value.topSpeed>0)Reward(fast.Key);
   var courier=stats.OrderByDescending(x=>x.Value.deliveries).First();if(courier.Value.deliveries>0){report.Add("Top courier: "+Name(courier.Key)+" — "+courier.Value.deliveries+" deliveries");Reward(courier.Key);}
   var stunt=stats.OrderByDescending(x=>x.Value.stuntPoints).First();if(stunt.Value.stuntPoints>0){report.Add("Stunt star: "+Name(stunt.Key)+" — "+stunt.Value.stunts+" clean stunts");Reward(stunt.Key);}
   var finishers=GameManager.Players.Where(x=>x&&x.finishedRace.Value).Select(x=>new{player=x,time=x.finishedRaceTime.Value-x.startedRaceTimeMs.Value}).OrderBy(x=>x.time).ToArray();
   // Finish times are in milliseconds, so the gap is divided by 1000 to give seconds.
   if(finishers.Length>=2)report.Add("Finish gap: "+Name(finishers[0].player.playerIndex.Value)+" / "+Name(finishers[1].player.playerIndex.Value)+" — "+((finishers[1].time-finishers[0].time)/1000d).ToString("0.000")+"s");
   foreach(var row in stats.Where(s=>s.Value.cargoPoints+s.Value.stuntPoints+s.Value.highlightPoints>0)){var driver=StatDriver(row.Key);int stuntReward=(p.Settings["FinishForStunts"]==0||(driver&&driver.finishedRace.Value))?row.Value.stuntPoints:0;report.Add(Name(row.Key)+": cargo +"+row.Value.cargoPoints+", stunts +"+stuntReward+", awards +"+row.Value.highlightPoints);}
  }
  // These lines are kept so FlushRound can add the result highlights to them later.
  completedHighlights=report;Highlights=string.Join("\n",report);
  // Give late finish reports a brief chance to arrive before the round is finalized.
  finalizeAt=Time.unscaledTime+.35f;
  // Pending spawn markers and bursts are cancelled so nothing spawns after the round ends.
  foreach(var item in warnings.Values)if(item.visual)Object.Destroy(item.visual);warnings.Clear();bursts.Clear();
 }
 /// <summary>
 /// Writes the final round report once End's deadline passes, adds each driver to the match totals,
 /// appends the round to history and publishes the rendered report.
 /// </summary>
 internal void FlushRound(){
  string Name(int id){return DriverName(id);}
  if(finalizeAt<=0f || history.Contains(p.Rules.epoch))return;
  // The deadline is cleared first so later ticks do not finalize this round again.
  finalizeAt=0f;
  var rows=p.Rules.stats.ToArray();
  var highlights=completedHighlights??new List<string>();
  if(p.Settings["Highlights"]==1){
   // Race times are final only now; add the result highlights here.
   var drivers=rows.Select(row=>StatDriver(row.Key)).Where(driver=>driver&&driver.finishedRace.Value&&driver.finishedRaceTime.Value>driver.startedRaceTimeMs.Value).ToArray();
   var fastest=drivers.OrderBy(driver=>driver.finishedRaceTime.Value-driver.startedRaceTimeMs.Value).FirstOrDefault();
   if(fastest)highlights.Add("Fastest run: "+Name(fastest.playerIndex.Value)+" — "+FormatTime((fastest.finishedRaceTime.Value-fastest.startedRaceTimeMs.Value)/1000d));
   // OrderByDescending on an empty list yields a default pair with null stats, which the null
   // check covers.
   var hits=rows.OrderByDescending(row=>row.Value.dashHits).FirstOrDefault();if(hits.Value!=null&&hits.Value.dashHits>0)highlights.Add("Most dash hits: "+Name(hits.Key)+" — "+hits.Value.dashHits);
   var kills=rows.OrderByDescending(row=>row.Value.eliminations).FirstOrDefault();if(kills.Value!=null&&kills.Value.eliminations>0)highlights.Add("Most eliminations: "+Name(kills.Key)+" — "+kills.Value.eliminations);
  }
  var report=new List<string>{"ROUND "+p.Rules.round,"HIGHLIGHTS",highlights.Count>0?string.Join("\n",highlights):"No highlights recorded.","\nPLAYER DETAILS"};
  foreach(var row in rows){
   var driver=StatDriver(row.Key);var stats=row.Value;
   bool finished=driver&&driver.finishedRace.Value&&driver.finishedRaceTime.Value>driver.startedRaceTimeMs.Value;
   // A run counts only if finished with a finish time after the start time; otherwise -1 prints as
   // a dash.
   double lap=finished?(driver.finishedRaceTime.Value-driver.startedRaceTimeMs.Value)/1000d:-1;
   report.Add(Name(row.Key)+" · "+(finished?"Finished":"DNF / disconnected")+" · Race time "+FormatTime(lap));
   report.Add("  Dashes "+stats.dashes+" · Dash hits dealt "+stats.dashHits+" / received "+stats.hitsReceived+" · Deaths "+stats.deaths+" · Confirmed kills "+stats.kills+" · Final-life eliminations "+stats.eliminations);
   report.Add("  Longest jump "+stats.longestJump.ToString("0.0")+"m · Airtime "+stats.longestAir.ToString("0.0")+"s · Top speed "+(stats.topSpeed*3.6).ToString("0")+"km/h · Hardest impact "+stats.hardestImpact.ToString("0.0")+"m/s");
   int stuntReward=(p.Settings["FinishForStunts"]==0||(driver&&driver.finishedRace.Value))?stats.stuntPoints:0;
   report.Add("  Deliveries "+stats.deliveries+" · Stunts "+stats.stunts+" · Cargo bonus +"+stats.cargoPoints+" · Stunt bonus +"+stuntReward+" · Highlight bonus +"+stats.highlightPoints);
   // The driver key identifies repeat drivers better than a recycled slot index.
   string key=StatKey(row.Key)??"gone:"+row.Key;DriverStats total;if(!match.TryGetValue(key,out total)){total=new DriverStats();match[key]=total;}matchNames[key]=Name(row.Key);
   total.dashes+=stats.dashes;total.dashHits+=stats.dashHits;total.hitsReceived+=stats.hitsReceived;total.deaths+=stats.deaths;total.kills+=stats.kills;total.eliminations+=stats.eliminations;
   // The best run keeps the lowest finished time; zero means no run recorded yet.
   if(finished){total.finishes++;if(total.bestRun<=0||lap<total.bestRun)total.bestRun=lap;}
   report.Add("  Best lap / run in this match: "+FormatTime(total.bestRun>0?total.bestRun:-1));
   total.longestJump=Math.Max(total.longestJump,stats.longestJump);total.longestAir=Math.Max(total.longestAir,stats.longestAir);total.topSpeed=Math.Max(total.topSpeed,stats.topSpeed);total.hardestImpact=Math.Max(total.hardestImpact,stats.hardestImpact);
   // Stunt points join the match total under the same finish rule as ActualBonus.
   total.deliveries+=stats.deliveries;total.stunts+=stats.stunts;total.cargoPoints+=stats.cargoPoints;total.stuntPoints+=(p.Settings["FinishForStunts"]==0||(driver&&driver.finishedRace.Value))?stats.stuntPoints:0;total.highlightPoints+=stats.highlightPoints;
  }
  report.Add("\nROUND EVENT LOG");
  report.Add(roundEvents.Count>0?string.Join("\n",roundEvents):"No dash hits or deaths reported.");
  report.Add("Dash hits: actual player contact within 0.65s of a successful dash, once per target per dash. Intent cannot be inferred.");
  report.Add("Kills require a confirmed owned weapon/trap or a verified mod attack. Random hazards, environmental deaths and uncertain attackers receive no credit.");
  var totals=new List<string>{"MATCH TOTALS"};
  foreach(var row in match.OrderBy(m=>matchNames[m.Key])){
   var total=row.Value;
   totals.Add(matchNames[row.Key]+" · Finishes "+total.finishes+" · Best lap / run "+FormatTime(total.bestRun>0?total.bestRun:-1));
   totals.Add("  Dashes "+total.dashes+" · Dash hits dealt "+total.dashHits+" / received "+total.hitsReceived+" · Deaths "+total.deaths+" · Kills "+total.kills+" · Eliminations "+total.eliminations);
   totals.Add("  Best jump "+total.longestJump.ToString("0.0")+"m · Airtime "+total.longestAir.ToString("0.0")+"s · Top "+(total.topSpeed*3.6).ToString("0")+"km/h · Impact "+total.hardestImpact.ToString("0.0")+"m/s");
   totals.Add("  Deliveries "+total.deliveries+" · Stunts "+total.stunts+" · Cargo +"+total.cargoPoints+" · Stunts +"+total.stuntPoints+" · Awards +"+total.highlightPoints);
  }
  // History is always a new appended round entry; never replace an older one.
  history.Add(p.Rules.epoch,p.Rules.round,string.Join("\n",report));
  Report=history.Render(string.Join("\n",totals));
  PublishHistory();
  // Highlights now include the result lines added above.
  Highlights=string.Join("\n",highlights.ToArray());foreach(var item in warnings.Values)if(item.visual)Object.Destroy(item.visual);warnings.Clear();bursts.Clear();
 }
 /// <summary>
 /// Only the host deletes spawned hazards; every peer forgets their ids.
 /// </summary>
 internal void CleanTemporary(){
  if(p.Host)foreach(var id in temporary.ToArray()){var obstacle=WorkshopRelocate.Obstacle(id);if(obstacle)ObstacleManager.Delete(obstacle);}
  temporary.Clear();
 }
 /// <summary>
 /// Clears the round and everything kept across rounds: poses, match totals, history and any
 /// pending finalization.
 /// </summary>
 internal void MatchReset(){ClearRound();relocated.Clear();match.Clear();matchNames.Clear();history.Clear();historyTransfer.Clear();finalizeAt=0f;completedHighlights=null;Highlights=Report="";}
 /// <summary>
 /// Resets all per-round state and deletes spawned hazards and visuals, but keeps placed objects
 /// that still exist.
 /// </summary>
 internal void ClearRound(){
  p.Portals?.RoundReset();
  p.Flippers?.Reset();
  CleanTemporary();foreach(var item in cargoVisuals.Values.Concat(routes.Values))if(item)Object.Destroy(item);
  foreach(var item in warnings.Values)if(item.visual)Object.Destroy(item.visual);
  cargoVisuals.Clear();routes.Clear();warnings.Clear();frames.Clear();flights.Clear();padCycles.Clear();
  // Reset pad progress displays without deleting the placements.
  foreach(var item in objects)if(item&&item.progress)item.progress.Clear();
  collisions.Clear();bursts.Clear();gateLast.Clear();gatePrevious.Clear();bonuses.Clear();deliveryBonuses.Clear();racerNames.Clear();racerKeys.Clear();
  combat.Clear();roundEvents.Clear();
  directAttacks.Clear();
  p.Rules.cargo.Clear();objects.RemoveAll(o=>!o);
  // The host work throttle is reset so the next Tick can run right away.
  hostAt=Time.unscaledTime;
 }
 /// <summary>
 /// Stay state for one driver on one pad; hold and cooldown are cached so ticks without that driver
 /// can still advance its cycle.
 /// </summary>
 private sealed class PadSession{
  internal double hold;
  internal double cooldown;
  internal int player;
  internal ulong pad;
  internal float sent;
  internal int stage=-1;
  internal int percent=-1;
  internal WorkshopPadCycle cycle=new WorkshopPadCycle();
 }
}
}
