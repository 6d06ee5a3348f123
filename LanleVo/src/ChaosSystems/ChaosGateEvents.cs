/*
 * Picks and runs Chaos Gate events from a weighted table of named effects. The host chooses one
 * when a car drives through a gate, and its action either works on the host directly or broadcasts
 * packets that every peer then applies. Timed physics effects arrive through Receive, are stored
 * with a snapshot of each player's life count, and are applied in Tick as velocity changes to
 * locally owned cars until they expire. Trap suppression, clean-driving scoring and the staged
 * Trap Hell spawner also advance from Tick, the last two only on the host during an active race.
 * Join replays running effects to a late joiner with their remaining time, and Clear undoes and
 * forgets all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;
using WorkshopPlugin = LanleVo.RaceWorkshop.WorkshopPlugin;

namespace LanleVo.ChaosSystems
{
    // The competitive roster for instant, amusing Chaos Gates. The host chooses,
    // applies, and synchronises an event. Players react on track.
    internal sealed class ChaosGateEvents
    {
        /// <summary>
        /// One entry in the event table. A null availability check means the event is always
        /// eligible, and the weight is relative to the summed weights of all eligible entries.
        /// </summary>
        private sealed class Definition
        {
            internal string name;
            internal string detail;
            internal int weight;
            internal Func<int, bool> available;
            internal Action<int, Vector3> apply;
        }

        /// <summary>
        /// A running timed physics effect as received from the host. Tick reads it every frame, and
        /// it is removed once the unscaled time passes its end.
        /// </summary>
        private sealed class TimedPhysics
        {
            /// <summary>
            /// Selects a branch of the force switch in Tick, from 0 to 10; Receive rejects anything
            /// outside that range.
            /// </summary>
            internal int kind;
            /// <summary>
            /// -1 means every car is affected; any other value limits the effect to that player
            /// index.
            /// </summary>
            internal int player;
            internal float end;
            internal float strength;
            /// <summary>
            /// Zero means the effect applies everywhere; a positive radius limits it to cars within
            /// that distance of the center.
            /// </summary>
            internal float radius;
            internal Vector3 center;
            /// <summary>
            /// Player index mapped to the life count at emission. A car that has died and respawned
            /// with a different life count no longer matches, so the effect stops touching it.
            /// </summary>
            internal readonly Dictionary<int, int> lives = new Dictionary<int, int>();
        }

        /// <summary>
        /// Saved state of one obstacle hidden by Safety Inspection. Each bool array lines up with
        /// its component array so the original enabled flags can be restored.
        /// </summary>
        private sealed class SuppressedTrap
        {
            internal ulong id;
            internal float end;
            internal Collider[] colliders;
            internal bool[] collisionEnabled;
            internal Renderer[] renderers;
            internal bool[] visible;
        }
        private readonly List<Definition> events = new List<Definition>();
        private readonly List<TimedPhysics> physics = new List<TimedPhysics>();
        private readonly Dictionary<ulong, SuppressedTrap> suppressed = new Dictionary<ulong, SuppressedTrap>();
        /// <summary>
        /// Drivers still eligible for the Clean Driving point; a driver is removed when involved in
        /// a collision, dies or finishes.
        /// </summary>
        private readonly Dictionary<int, float> cleanDrivers = new Dictionary<int, float>();
        /// <summary>
        /// Anchor points for Trap Hell, cycled round-robin so spawns spread around the gate and
        /// every driver.
        /// </summary>
        private readonly Queue<Vector3> trapHellPositions = new Queue<Vector3>();
        private readonly ChaosPlugin plugin;
        private readonly ChaosWorld world;
        private static readonly string[] TrapIds = { "c68ee67e-4213-4716-8133-1d69dbb29eb1", "436e87b9-43e4-4b8b-8592-29f321c255c0", "f838685b-9dcb-42e8-a85a-beabccf2150d" };
        /// <summary>
        /// Unscaled time of the previous physics tick, used to derive the frame step.
        /// </summary>
        private float lastPhysics;
        /// <summary>
        /// End time of the Clean Driving window; zero means no window is running.
        /// </summary>
        private float cleanEnd;
        private int trapHellRemaining;
        private int trapHellCollector;
        private int trapHellFailedTicks;

        /// <summary>
        /// Registration order matters: the GateTestEvent setting addresses events by position, so
        /// inserting or moving an entry changes which test id forces which event.
        /// </summary>
        internal ChaosGateEvents(ChaosPlugin owner, ChaosWorld state)
        {
            plugin = owner;
            world = state;
            Add("Dash Frenzy", "Unlimited dashes for a short time", 9, null, (id, pos) => plugin.Emit(new ChaosPacket { kind="dashgift", player=id, amount=plugin.Settings["GateDashTime"] }));
            Add("Skyward!", "The triggering car is launched upward", 9, null, (id,pos)=> plugin.Impulse(id, Vector3.up*15f));
            Add("Sideways!", "A sudden violent sideways shove", 9, null, (id,pos)=> plugin.Impulse(id, (Random.value<.5f?-1:1)*Vector3.right*17f));
            Add("Moon Gravity", "Everyone experiences weak gravity", 10, null, (id,pos)=> PhysicsEvent(0,-1,pos,0));
            Add("Crushing Gravity", "Everyone becomes painfully heavy", 8, null, (id,pos)=> PhysicsEvent(1,-1,pos,0));
            Add("Speed Demons", "Everyone accelerates uncontrollably", 10, null, (id,pos)=> PhysicsEvent(2,-1,pos,0));
            Add("Sunday Drivers", "Everyone slows to a crawl", 8, null, (id,pos)=> PhysicsEvent(3,-1,pos,0));
            Add("Ice Wheels", "Everyone loses most of their lateral grip", 9, null, (id,pos)=> PhysicsEvent(4,-1,pos,0));
            Add("Super Glue", "Cars resist sliding sideways", 7, null, (id,pos)=> PhysicsEvent(5,-1,pos,0));
            Add("Wobbly Steering", "Everyone gets unpredictable sideways impulses", 8, null, (id,pos)=> PhysicsEvent(6,-1,pos,0));
            Add("Oil Spill", "An area around the gate becomes slippery", 9, null, (id,pos)=> PhysicsEvent(4,-1,pos,22));
            Add("Sticky Road", "An area around the gate gains extreme grip", 7, null, (id,pos)=> PhysicsEvent(5,-1,pos,22));
            Add("Rocket Kick", "The collector gets a huge forward kick", 8, null, (id,pos)=> PhysicsEvent(7,id,pos,0));
            Add("Bounce House", "Everyone gets repeated upward jolts", 6, null, (id,pos)=> PhysicsEvent(8,-1,pos,0));
            Add("Mystery Weapon", "Collector receives a random weapon", 12, HasWeapon, (id,pos)=> GiveWeapon(id,-1));
            Add("Nuke Delivery", "Collector receives a deployable Nuke", 2, id=>HasWeapon(id) && CanGiveWeapon(3), (id,pos)=> GiveWeapon(id,3));
            Add("Armed and Dangerous", "Every driver receives a random weapon", 5, HasWeapon, (id,pos)=>{ foreach(int p in Drivers()) GiveWeapon(p,-1); });
            Add("Mystery Modifier", "A random modifier activates with its original scope", 10, HasModifier, (id,pos)=> GiveModifier(id,-1));
            Add("Rocket Party", "Everyone receives a cartoon rocket booster", 7, HasModifier, (id,pos)=> GiveModifier(id,3));
            Add("Flight Club", "Everyone receives flight", 6, HasModifier, (id,pos)=> GiveModifier(id,1));
            Add("Roadworks", "Enable random roadworks for the rest of this race", 7, id=>HasModifier(id) && WorkshopPlugin.Instance.Settings["GateRoadworks"] != 0, (id,pos)=> GiveModifier(id,5));
            Add("Vertigo", "Everyone's view is rotated", 1, HasModifier, (id,pos)=> GiveModifier(id,4));
            Add("Safety Inspection", "Nearby lethal traps are disabled temporarily", 7, id=>plugin.Settings["GateTraps"]!=0, (id,pos)=>SafetyInspection(pos));
            Add("Personal Space", "Nearby cars repel one another", 8, null, (id,pos)=> PhysicsEvent(9,-1,pos,0));
            Add("Group Hug", "Nearby cars attract one another", 8, null, (id,pos)=> PhysicsEvent(10,-1,pos,0));
            Add("Wrong-way", "Every active car turns around", 7, null, (id,pos)=>AllCars("gaterotate"));
            Add("Emergency Brake", "Everyone immediately loses their momentum", 8, null, (id,pos)=>AllCars("gatebrake"));
            Add("Clean Driving", "Avoid collisions for 20 seconds to earn a point", 7, id=>Drivers().Any(), (id,pos)=>StartCleanDriving());
            Add("Trap Hell", "Scatter fifty traps across the track in a rapid burst", 2, id=>plugin.Settings["GateTrapHell"]!=0 && HasTraps(id), (id,pos)=>StartTrapHell(id,pos));
            Add("Minefield", "Scatter temporary native landmines", 9, id=>HasTrap(0), (id,pos)=>SpawnTraps(id,pos,0,5));
            Add("Axe Rain", "Scatter temporary axe traps", 7, id=>HasTrap(1), (id,pos)=>SpawnTraps(id,pos,1,4));
            Add("Black Hole Party", "A black hole appears near the gate", 4, id=>HasTrap(2), (id,pos)=>SpawnTraps(id,pos,2,1));
            Add("Trap Roulette", "Scatter a mix of compatible native traps", 9, HasTraps, (id,pos)=>SpawnTraps(id,pos,-1,5));
            Add("UFO Invasion", "Temporary UFOs appear near the gate", 5, id=>plugin.Settings["GateTraps"]!=0 && WorkshopReady() && WorkshopPlugin.Instance.Cards.ContainsKey(20), (id,pos)=>SpawnUfos(id,pos,2));
            Add("Jackpot", "The collector earns bonus points this round", 8, WorkshopReady, (id,pos)=>Bonus(id,3));
            Add("Tofu Driver", "Everyone earns points for cumulative controlled drift time this race", 9, null, (id,pos)=>plugin.EnableTofuGate());
            Add("Standing Restart", "All cars return to their race-start positions", 3, null, (id,pos)=>RestartDrivers());
            Add("Position Shuffle", "Players trade positions on the track", 5, id=>Drivers().Count()>1, (id,pos)=>ShuffleDrivers());
            Add("Explosive Finish", "Every surviving player explodes", 1, null, (id,pos)=>ExplodeDrivers());
            Add("False Alarm", "A very dramatic announcement. Nothing happens.", 5, null, (id,pos)=>{});
            Add("Double Trouble", "Two random chaos events fire", 3, id=>plugin.Settings["GateCombos"]!=0, (id,pos)=>Combo(id,pos,2));
            Add("Absolute Chaos", "Three random chaos events fire", 1, id=>plugin.Settings["GateCombos"]!=0, (id,pos)=>Combo(id,pos,3));
            Add("Budget Thrusters", "Everyone gets a sputtering roof rocket that fills the road with black smoke", 5, HasModifier, (id,pos)=>BudgetThrusters());
        }

        /// <summary>
        /// Appends to the table in call order, which is the order both weighted choice and
        /// ForcedEvent walk.
        /// </summary>
        private void Add(string name,string detail,int weight,Func<int,bool>available,Action<int,Vector3>apply)
        { events.Add(new Definition{name=name,detail=detail,weight=weight,available=available,apply=apply}); }

        /// <summary>
        /// The parameter exists only so the method fits the availability delegate shape; it is
        /// ignored.
        /// </summary>
        private bool WorkshopReady(int ignored=0)
        { WorkshopPlugin w=WorkshopPlugin.Instance; return w && w.Host && w.Rules.active && w.Racing && w.Dispensers; }
        private bool HasWeapon(int id)
        { return plugin.Settings["GateWeapons"]!=0 && WorkshopReady() && WorkshopPlugin.Instance.Dispensers.HasGateWeapons(); }
        private bool CanGiveWeapon(int kind)
        { return WorkshopReady() && WorkshopPlugin.Instance.Dispensers.CanGateWeapon(kind); }
        private bool HasModifier(int id)
        { return plugin.Settings["GateModifiers"]!=0 && WorkshopReady(); }
        /// <summary>
        /// Takes a trap slot index, not a player id; HasTraps passes slot indices from the range
        /// over TrapIds.
        /// </summary>
        private bool HasTrap(int i)
        { return plugin.Settings["GateTraps"]!=0 && plugin.Catalog(TrapIds[i])!=null; }
        private bool HasTraps(int id) { return Enumerable.Range(0,TrapIds.Length).Any(HasTrap); }
        /// <summary>
        /// Player indices of cars that have a controller, are alive and have not finished. Callers
        /// that change the roster while looping copy the result first.
        /// </summary>
        private IEnumerable<int> Drivers()
        { return GameManager.Players.Where(x=>x && x.controller && !x.isDead.Value && !x.finishedRace.Value).Select(x=>x.playerIndex.Value); }

        /// <summary>
        /// Maps a test setting to a table entry: 2 selects the first event, 3 the second, and so
        /// on. Values of 1 or less, or past the end of the table, give null.
        /// </summary>
        private Definition ForcedEvent(int selectedId)
        {
            if (selectedId <= 0) return null;
            if (selectedId == 1) return null;
            Definition[] ordered = events.ToArray();
            int index = selectedId - 2;
            return index >= 0 && index < ordered.Length ? ordered[index] : null;
        }

        /// <summary>
        /// Entry point when a gate is collected. A GateTestEvent of 0 or 1 means a normal weighted
        /// pick; higher values force an entry and bypass every availability and settings filter,
        /// though the log still records whether it would have been eligible. The returned text is
        /// the event name and detail joined by a newline, or a fixed message when nothing could be
        /// chosen.
        /// </summary>
        internal string Activate(int collector, Vector3 location)
        {
            int forced = plugin.Settings["GateTestEvent"];
            if (forced == 1) forced = 0;
            Definition chosen = forced == 0 ? Choose(collector, true) : ForcedEvent(forced);
            if (chosen == null) return "No compatible chaos event available";
            if (forced != 0)
            {
                bool wouldUse = chosen.available == null || chosen.available(collector);
                plugin.Note("Chaos Gate TEST override: " + chosen.name + " (id=" + forced + ", eligible=" + wouldUse + ")");
            }
            Run(chosen, collector, location);
            return chosen.name + "\n" + chosen.detail;
        }

        /// <summary>
        /// Weighted random choice over eligible events. Filtering is done by event name, so
        /// renaming an entry also changes how the combo, danger and physics filters treat it. The
        /// combos flag is false when called from Combo, so a combo can never pick another combo.
        /// </summary>
        private Definition Choose(int id, bool combos)
        {
            var enabled = events.Where(x => (combos || (x.name != "Double Trouble" && x.name != "Absolute Chaos")) && (plugin.Settings["GateDangerous"]!=0 || x.name!="Explosive Finish") && (plugin.Settings["GatePhysics"]!=0 || !IsPhysics(x.name)) && (x.available == null || x.available(id))).ToArray();
            int total = enabled.Sum(x => x.weight);
            if (total <= 0) return null;
            // Random.Range with integers excludes the upper bound. For weights 9, 9, 10 the total
            // is 28; a pick of 10 leaves 1 after the first entry and -8 after the second, so the
            // second entry wins.
            int pick = Random.Range(0, total);
            foreach (Definition item in enabled) { pick -= item.weight; if (pick < 0) return item; }
            // Reached only if the loop never goes below zero, which cannot happen when the weights
            // are positive.
            return enabled[enabled.Length - 1];
        }

        /// <summary>
        /// Names of events gated by the GatePhysics setting; must match the names used in the
        /// constructor exactly.
        /// </summary>
        private static bool IsPhysics(string name)
        { return new[]{"Moon Gravity","Crushing Gravity","Speed Demons","Sunday Drivers","Ice Wheels","Super Glue","Wobbly Steering","Oil Spill","Sticky Road","Rocket Kick","Bounce House","Personal Space","Group Hug"}.Contains(name); }

        /// <summary>
        /// Exceptions from an event's action are logged and swallowed, so one failing event cannot
        /// break gate collection or the rest of a combo.
        /// </summary>
        private void Run(Definition item, int id, Vector3 pos)
        {
            try { item.apply(id, pos); plugin.Note("Chaos Gate: " + item.name + " player=" + id); }
            catch (Exception e) { plugin.Note("Chaos Gate event " + item.name + " failed: " + e.Message); }
        }

        /// <summary>
        /// Runs count independent picks, so the same event can fire more than once. Each successful
        /// one sends its own feedback packet labeled with its position in the combo, and a null
        /// pick is skipped without feedback.
        /// </summary>
        private void Combo(int id, Vector3 pos, int count)
        {
            for (int i=0;i<count;i++)
            {
                Definition d=Choose(id,false);
                if (d != null) { Run(d,id,pos); plugin.Emit(new ChaosPacket{kind="gatefeedback",player=id,note="CHAOS COMBO "+(i+1)+"/"+count+": "+d.name+"\n"+d.detail}); }
            }
        }

        private void GiveWeapon(int player,int preferred)
        { WorkshopPlugin w=WorkshopPlugin.Instance; if (w && w.Dispensers) w.Dispensers.GrantGateWeapon(player,preferred); }
        private void GiveModifier(int player,int preferred)
        { WorkshopPlugin w=WorkshopPlugin.Instance; if (w && w.Dispensers) w.Dispensers.GrantGateModifier(player,preferred,true); }
        /// <summary>
        /// Host only, and only while rules are active. It adds to highlight points and broadcasts
        /// the player's pending bonus together with the current cargo and stunt totals.
        /// </summary>
        private void Bonus(int player,int points)
        { WorkshopPlugin w=WorkshopPlugin.Instance; if (!w || !w.Host || !w.Rules.active) return; var stats=w.Rules.Stats(player); stats.highlightPoints+=points; w.Emit(new LanleVo.RaceWorkshop.WorkshopPacket{kind="bonus",player=player,number=w.Rules.PendingBonus(player),card=stats.cargoPoints,other=stats.stuntPoints,text="Chaos Gate jackpot +"+points+" points"}); }

        private void BudgetThrusters()
        { plugin.Emit(new ChaosPacket{kind="gatebudget",amount=18f}); }

        /// <summary>
        /// Snapshots the living, unfinished cars and their life counts so that only those lives are
        /// affected. Duration and strength come from settings, and each peer turns the broadcast
        /// into a TimedPhysics through Receive.
        /// </summary>
        private void PhysicsEvent(int kind,int player,Vector3 center,float radius)
        {
            var cars=GameManager.Players.Where(p=>p && !p.isDead.Value && !p.finishedRace.Value).ToArray();
            plugin.Emit(new ChaosPacket{kind="gatephysics",card=kind,player=player,position=center,radius=radius,amount=plugin.Settings["GateDuration"],other=plugin.Settings["GateStrength"],players=cars.Select(p=>p.playerIndex.Value).ToArray(),values=cars.Select(p=>p.lifeCount.Value).ToArray()});
        }

        internal void Receive(ChaosPacket packet)
        {
            // Drops anything outside the ranges Tick is built for: a kind from 0 to 10, a duration
            // up to 120 seconds, strength from 1 to 200 percent and a radius up to 100.
            if (packet.kind!="gatephysics" || packet.card<0 || packet.card>10 || packet.amount<=0 || packet.amount>120 || packet.other<1 || packet.other>200 || packet.radius<0 || packet.radius>100) return;
            // Strength arrives as a percent, so 150 becomes a 1.5 force multiplier. The end time
            // is taken from this peer's own clock.
            var item=new TimedPhysics{kind=packet.card,player=packet.player,end=Time.unscaledTime+packet.amount,strength=packet.other/100f,radius=packet.radius,center=packet.position};
            // Pairs players with life counts up to the shorter array, so a length mismatch drops
            // the trailing entries.
            if (packet.players!=null && packet.values!=null) for(int i=0;i<Math.Min(packet.players.Length,packet.values.Length);i++) item.lives[packet.players[i]]=packet.values[i];
            physics.Add(item);
        }

        /// <summary>
        /// Removing the player from every life map ends all timed effects on them at once, and also
        /// removes them from Clean Driving.
        /// </summary>
        internal void PlayerDied(int id)
        { foreach(var item in physics) item.lives.Remove(id); cleanDrivers.Remove(id); }

        /// <summary>
        /// Brings a late joiner up to date. Each effect is resent with its remaining time rather
        /// than the original duration, and strength is converted back to percent so Receive and
        /// Suppress accept it unchanged.
        /// </summary>
        internal void Join(ulong client,Action<ulong,ChaosPacket> send)
        {
            foreach(var item in physics.Where(x=>x.end>Time.unscaledTime))
                send(client,new ChaosPacket{kind="gatephysics",epoch=plugin.Rules.Epoch,card=item.kind,player=item.player,position=item.center,radius=item.radius,amount=item.end-Time.unscaledTime,other=Mathf.RoundToInt(item.strength*100),players=item.lives.Keys.ToArray(),values=item.lives.Values.ToArray()});
            foreach(var item in suppressed.Values.Where(x=>x.end>Time.unscaledTime))
                send(client,new ChaosPacket{kind="gatesafety",epoch=plugin.Rules.Epoch,objectId=item.id,amount=item.end-Time.unscaledTime});
            WorkshopPlugin workshop = WorkshopPlugin.Instance;
            if (workshop && workshop.Rocket && workshop.Rocket.BudgetArmed)
            {
                send(client,new ChaosPacket{kind="gatebudget",epoch=plugin.Rules.Epoch,amount=workshop.Rocket.BudgetDuration});
                foreach(KeyValuePair<int,float> active in workshop.Rocket.BudgetActivePlayers())
                    send(client,new ChaosPacket{kind="gatebudgetfire",epoch=plugin.Rules.Epoch,player=active.Key,amount=active.Value});
                foreach(int spent in workshop.Rocket.BudgetSpentPlayers())
                    send(client,new ChaosPacket{kind="gatebudgetspent",epoch=plugin.Rules.Epoch,player=spent});
            }
        }

        internal void Tick()
        {
            // Iterates backwards so RemoveAt does not skip the element that shifts into the freed
            // slot.
            for(int i=physics.Count-1;i>=0;i--) if(physics[i].end<=Time.unscaledTime) physics.RemoveAt(i);
            // Suppression runs on every peer because each one hides its own copy of the obstacle.
            UpdateSuppressed();
            if (plugin.IsHost && plugin.Rules.RoundActive && plugin.Racing) { UpdateCleanDriving(); UpdateTrapHell(); }
            // Clamps the step to at most 0.05 seconds, so after a 0.3 second hitch the forces
            // still use 0.05 instead of a large jump.
            float dt=Mathf.Clamp(Time.unscaledTime-lastPhysics,0,.05f);
            lastPhysics=Time.unscaledTime;
            if (dt<=0 || !plugin.Rules.RoundActive || !plugin.Racing) return;
            // Only cars owned by this peer are pushed; every client applies the same effects to
            // its own car.
            foreach(PlayerData car in GameManager.Players.Where(x=>x && x.IsOwner && x.controller && x.controller.sphereRigidbody && !x.isDead.Value && !x.finishedRace.Value))
            {
                int id=car.playerIndex.Value;
                if (CyvoLio.Expanded.ModifierImmunity.IsSuppressed(id)) continue;
                var body=car.controller.sphereRigidbody;
                foreach(var item in physics)
                {
                    // Skips cars not in the snapshot, cars on a different life, and cars that a
                    // single-player effect does not target.
                    if (!item.lives.TryGetValue(id,out int life) || life!=car.lifeCount.Value || !(item.player<0 || item.player==id)) continue;
                    if (item.radius>0 && Vector3.Distance(body.position,item.center)>item.radius) continue;
                    // Lateral is the velocity with its component along the car's forward removed,
                    // that is the sideways slide.
                    Vector3 velocity=body.velocity,lateral=velocity-Vector3.Project(velocity,car.controller.car.forward),force=Vector3.zero;
                    float s=item.strength;
                    switch(item.kind)
                    {
                        // With strength 1 and a 0.02 second step this adds 0.16 upward each frame,
                        // partly offsetting gravity.
                        case 0: force=Vector3.up*8f*s*dt; break;
                        case 1: force=Vector3.down*20f*s*dt; break;
                        case 2: force=car.controller.car.forward*38f*s*dt; break;
                        case 3: force=-velocity*1.6f*s*dt; break;
                        // Adds along the current slide, so sideways motion grows instead of being
                        // absorbed by grip.
                        case 4: force=lateral*.95f*s*dt; break;
                        // Opposes the slide, damping sideways motion.
                        case 5: force=-lateral*3.8f*s*dt; break;
                        // The phase offset from the player index keeps cars from wobbling in step.
                        case 6: force=car.controller.car.right*Mathf.Sin(Time.unscaledTime*9+id*2)*22f*s*dt; break;
                        case 7: force=car.controller.car.forward*65f*s*dt; break;
                        // Pushes only while the sine is positive, giving jolts about half the
                        // time.
                        case 8: force=Vector3.up*(Mathf.Sin(Time.unscaledTime*10)>0?19f:0f)*s*dt; break;
                        case 9: case 10:
                            var all=GameManager.Players.Where(x=>x && x!=car && x.controller && !x.isDead.Value && !x.finishedRace.Value);
                            foreach(PlayerData other in all)
                            {
                                Vector3 delta=body.position-other.controller.sphereRigidbody.position;
                                // Distance is measured flat on the ground plane. Cars closer than
                                // 0.25 are skipped so the direction stays defined, and cars beyond
                                // 18 are out of range.
                                delta.y=0; float d=delta.magnitude;
                                if (d<.25f || d>18f) continue;
                                // Linear falloff: a car 9 away gives 0.5, one almost touching
                                // gives nearly 1.
                                float push=(18f-d)/18f;
                                // Delta points from the other car toward this one, so kind 9
                                // pushes apart and kind 10 pulls together.
                                force+= (item.kind==9?delta.normalized:-delta.normalized)*(14f*s*push*dt);
                            }
                            break;
                    }
                    // VelocityChange ignores mass, and the clamp caps a single tick at 6 units of
                    // velocity however many effects stack.
                    if (force.sqrMagnitude>0) body.AddForce(Vector3.ClampMagnitude(force,6f),ForceMode.VelocityChange);
                }
            }
        }

        /// <summary>
        /// Copies the roster first, then sends one packet per driver; each owner applies it in
        /// ApplyInstant.
        /// </summary>
        private void AllCars(string action)
        { foreach(int id in Drivers().ToArray()) plugin.Emit(new ChaosPacket{kind=action,player=id}); }

        /// <summary>
        /// Acts only when this peer owns the named car and that car is alive and unfinished; every
        /// other peer ignores the packet.
        /// </summary>
        internal void ApplyInstant(ChaosPacket packet)
        {
            PlayerData player=ChaosPlugin.Find(packet.player);
            if (!player || !player.IsOwner || !player.controller || !player.controller.sphereRigidbody || player.isDead.Value || player.finishedRace.Value) return;
            var controller=player.controller; var body=controller.sphereRigidbody;
            // Zeroes linear and angular velocity, then tells the world state to forget that
            // player's motion.
            if (packet.kind=="gatebrake")
            { body.velocity=Vector3.zero; body.angularVelocity=Vector3.zero; world.ForgetMotion(packet.player); }
            else if (packet.kind=="gaterotate")
            { Quaternion turned=Quaternion.AngleAxis(180,Vector3.up)*controller.car.rotation; controller.Teleport(body.position+Vector3.up*.15f,turned,turned*Vector3.forward,body.velocity,body.angularVelocity); controller.car.rotation=turned; world.ForgetMotion(packet.player); }
        }

        /// <summary>
        /// Every current driver starts eligible, and the window is 20 seconds from now.
        /// </summary>
        private void StartCleanDriving()
        { cleanDrivers.Clear(); foreach(int id in Drivers()) cleanDrivers[id]=Time.unscaledTime; cleanEnd=Time.unscaledTime+20; }

        /// <summary>
        /// When the window ends, survivors still in the map get one bonus point each. Before that,
        /// each tick drops drivers who died or finished, and both cars in any detected collision.
        /// </summary>
        private void UpdateCleanDriving()
        {
            if (cleanEnd<=0) return;
            if (Time.unscaledTime>=cleanEnd)
            { foreach(int id in cleanDrivers.Keys.ToArray()) { var p=ChaosPlugin.Find(id); if (p && !p.isDead.Value && !p.finishedRace.Value) Bonus(id,1); } cleanDrivers.Clear(); cleanEnd=0; return; }
            foreach(int id in cleanDrivers.Keys.ToArray()) { var p=ChaosPlugin.Find(id); if (!p || p.isDead.Value || p.finishedRace.Value) cleanDrivers.Remove(id); }
            PlayerData[] cars=GameManager.Players.Where(x=>x && x.controller && !x.isDead.Value && !x.finishedRace.Value).ToArray();
            for(int i=0;i<cars.Length;i++) for(int j=i+1;j<cars.Length;j++)
            {
                CarFrame a=world.Get(cars[i].playerIndex.Value),b=world.Get(cars[j].playerIndex.Value);
                // Skips pairs with a missing frame or one older than 0.35 seconds, so stale
                // positions cannot count as contact.
                if (a==null || b==null || Time.unscaledTime-a.time>.35f || Time.unscaledTime-b.time>.35f) continue;
                Vector3 normal=b.position-a.position; float distance=normal.magnitude;
                // Contact means the gap is within the two radii plus 0.15 and the cars close at
                // 1.5 or more along the line between them. With radii of 1 each, a distance of 2.1
                // and a closing speed of 2 both drivers lose eligibility; the 0.01 floor guards
                // the division.
                if (distance<=.15f+a.radius+b.radius && distance>=.01f && Vector3.Dot(a.velocity-b.velocity,normal/distance)>=1.5f) { cleanDrivers.Remove(a.id); cleanDrivers.Remove(b.id); }
            }
        }

        /// <summary>
        /// Sets the 50-trap budget and seeds the anchor queue with the gate and each driver's last
        /// known position; the spawning itself happens in later ticks.
        /// </summary>
        private void StartTrapHell(int collector,Vector3 center)
        {
            trapHellPositions.Clear(); trapHellCollector=collector; trapHellRemaining=50; trapHellFailedTicks=0;
            trapHellPositions.Enqueue(center); foreach(int id in Drivers()) { CarFrame a=world.Get(id); if (a!=null) trapHellPositions.Enqueue(a.position); }
        }

        /// <summary>
        /// Host tick step: places at most 10 traps per tick within 160 attempts, so a burst spreads
        /// over several frames. It stops when the budget is spent, the collector is gone, no trap
        /// type is usable, or 8 ticks in a row place nothing.
        /// </summary>
        private void UpdateTrapHell()
        {
            if (trapHellRemaining<=0) return;
            PlayerData collector=ChaosPlugin.Find(trapHellCollector);
            if (!collector) { trapHellRemaining=0; return; }
            int spawned=0,attempts=0;
            while(spawned<10 && trapHellRemaining>0 && attempts<160)
            {
                attempts++;
                int[] usable=Enumerable.Range(0,TrapIds.Length).Where(HasTrap).ToArray();
                if (usable.Length==0) { trapHellRemaining=0; break; }
                ObstacleDescription description=plugin.Catalog(TrapIds[usable[Random.Range(0,usable.Length)]]);
                if (!description || !description.prefab) continue;
                // Dequeue and enqueue rotate the anchors so consecutive spawns go around different
                // drivers; the origin is used only if the queue is empty.
                Vector3 around=(trapHellPositions.Count>0)?trapHellPositions.Dequeue():Vector3.zero; trapHellPositions.Enqueue(around);
                float angle=Random.Range(0,Mathf.PI*2),distance=Random.Range(8f,65f);
                RaycastHit floor;
                // Casts down from 35 above a random point 8 to 65 away, reaching 90 units, so
                // floors well above or below the anchor are still found. Missed casts count as
                // attempts only.
                if (!Physics.Raycast(around+new Vector3(Mathf.Cos(angle)*distance,35,Mathf.Sin(angle)*distance),Vector3.down,out floor,90,(int)GameManager.instance.floorLayer,QueryTriggerInteraction.Ignore)) continue;
                if (world.SpawnGateTemporary(description,collector,floor.point+floor.normal*.18f,ChaosPlaced.TemporaryTag)) { spawned++; trapHellRemaining--; }
            }
            if (spawned==0) trapHellFailedTicks++; else trapHellFailedTicks=0;
            if(trapHellFailedTicks>=8) { plugin.Note("Trap Hell: no further valid floor found; "+trapHellRemaining+" traps unplaced"); trapHellRemaining=0; }
        }

        /// <summary>
        /// Looks for environment obstacles within 22 units of the gate and broadcasts a 12 second
        /// suppression for each; if none are found nothing is sent.
        /// </summary>
        private void SafetyInspection(Vector3 center)
        {
            NetworkManager manager=NetworkManager.Singleton; if (!manager || manager.SpawnManager==null) return;
            var ids=new List<ulong>();
            foreach(NetworkObject candidate in manager.SpawnManager.SpawnedObjects.Values)
            {
                Obstacle obstacle=candidate ? candidate.GetComponent<Obstacle>() : null;
                if (obstacle && obstacle.description && obstacle.description.type==ObstacleType.Trap && Vector3.Distance(obstacle.transform.position,center)<=22) ids.Add(obstacle.NetworkObjectId);
            }
            if (ids.Count==0) return;
            foreach(ulong id in ids) plugin.Emit(new ChaosPacket{kind="gatesafety",objectId=id,amount=12});
        }

        /// <summary>
        /// Accepts durations up to 30 seconds and only for environment obstacles. A repeat for an
        /// obstacle already hidden only extends its end time, so the enabled flags saved first are
        /// not overwritten with hidden ones.
        /// </summary>
        internal void Suppress(ChaosPacket packet)
        {
            if (packet.kind!="gatesafety" || packet.amount<=0 || packet.amount>30) return;
            NetworkManager manager=NetworkManager.Singleton; NetworkObject target;
            if (!manager || manager.SpawnManager==null || !manager.SpawnManager.SpawnedObjects.TryGetValue(packet.objectId,out target) || !target) return;
            Obstacle obstacle=target.GetComponent<Obstacle>();
            if (!obstacle || !obstacle.description || obstacle.description.type!=ObstacleType.Trap) return;
            SuppressedTrap item;
            if (suppressed.TryGetValue(packet.objectId,out item)) { item.end=Mathf.Max(item.end,Time.unscaledTime+packet.amount); return; }
            item=new SuppressedTrap{id=packet.objectId,end=Time.unscaledTime+packet.amount};
            item.colliders=obstacle.GetComponentsInChildren<Collider>(true); item.collisionEnabled=item.colliders.Select(x=>x && x.enabled).ToArray();
            item.renderers=obstacle.GetComponentsInChildren<Renderer>(true); item.visible=item.renderers.Select(x=>x && x.enabled).ToArray();
            suppressed[packet.objectId]=item;
            SetSuppressed(item,true);
        }

        /// <summary>
        /// Hiding disables everything; showing restores each component to its saved flag, so parts
        /// that were disabled before stay disabled.
        /// </summary>
        private static void SetSuppressed(SuppressedTrap state,bool hidden)
        {
            for(int i=0;i<state.colliders.Length;i++) if(state.colliders[i]) state.colliders[i].enabled=!hidden && state.collisionEnabled[i];
            for(int i=0;i<state.renderers.Length;i++) if(state.renderers[i]) state.renderers[i].enabled=!hidden && state.visible[i];
        }

        private void UpdateSuppressed()
        {
            // Iterates over a copy so expired entries can be removed. Running entries are hidden
            // again every tick, switching off any component re-enabled in the meantime.
            foreach(var item in suppressed.ToArray())
            {
                if (Time.unscaledTime>=item.Value.end) { SetSuppressed(item.Value,false); suppressed.Remove(item.Key); }
                else SetSuppressed(item.Value,true);
            }
        }

        /// <summary>
        /// A kind of -1 picks a random usable trap type for each trap. Failed casts are not
        /// retried, so fewer than count traps may appear.
        /// </summary>
        private void SpawnTraps(int collector,Vector3 center,int kind,int count)
        {
            PlayerData player=ChaosPlugin.Find(collector); if (!player) return;
            for(int i=0;i<count;i++)
            {
                int selected=kind;
                if (selected<0) { int[] usable=Enumerable.Range(0,TrapIds.Length).Where(HasTrap).ToArray(); if (usable.Length==0) return; selected=usable[Random.Range(0,usable.Length)]; }
                ObstacleDescription d=plugin.Catalog(TrapIds[selected]); if (!d || !d.prefab) continue;
                float angle=Random.Range(0,Mathf.PI*2),distance=Random.Range(5f,16f); RaycastHit floor;
                // Casts down from 3 above a point 5 to 16 from the gate, reaching 15 units, so
                // only floors near the gate's height are used.
                if (!Physics.Raycast(center+new Vector3(Mathf.Cos(angle)*distance,3,Mathf.Sin(angle)*distance),Vector3.down,out floor,15,(int)GameManager.instance.floorLayer,QueryTriggerInteraction.Ignore)) continue;
                world.SpawnGateTemporary(d,player,floor.point+floor.normal*.18f,ChaosPlaced.TemporaryTag);
            }
        }

        /// <summary>
        /// Uses workshop card 20 and places each UFO at a random angle on a fixed ring of radius 9.
        /// </summary>
        private void SpawnUfos(int collector,Vector3 center,int count)
        {
            WorkshopPlugin workshop=WorkshopPlugin.Instance; PlayerData player=ChaosPlugin.Find(collector);
            if (!workshop || !player || !workshop.Cards.ContainsKey(20)) return;
            for(int i=0;i<count;i++)
            {
                float angle=Random.Range(0,Mathf.PI*2); RaycastHit floor;
                if (!Physics.Raycast(center+new Vector3(Mathf.Cos(angle)*9,3,Mathf.Sin(angle)*9),Vector3.down,out floor,15,(int)GameManager.instance.floorLayer,QueryTriggerInteraction.Ignore)) continue;
                world.SpawnGateTemporary(workshop.Cards[20],player,floor.point+floor.normal*.15f,LanleVo.RaceWorkshop.WorkshopObject.Temporary);
            }
        }

        /// <summary>
        /// Sends each driver back to the start pose stored by the world state, lifted by 0.5;
        /// drivers without a stored pose stay where they are.
        /// </summary>
        private void RestartDrivers()
        { foreach(int id in Drivers().ToArray()) { Vector3 p; Quaternion r; if (world.StartPose(id,out p,out r)) Warp(id,p+Vector3.up*.5f,r); } }
        /// <summary>
        /// Cyclic shift: with drivers A, B and C, A takes B's spot, B takes C's and C takes A's. A
        /// driver whose own frame or target frame is missing is not moved.
        /// </summary>
        private void ShuffleDrivers()
        { int[] ids=Drivers().ToArray(); if(ids.Length<2)return; var frames=ids.Select(x=>world.Get(x)).ToArray(); for(int i=0;i<ids.Length;i++) if(frames[i]!=null&&frames[(i+1)%ids.Length]!=null) Warp(ids[i],frames[(i+1)%ids.Length].position+Vector3.up*.5f,frames[(i+1)%ids.Length].rotation); }
        /// <summary>
        /// Broadcast so the peer that owns the car can move it.
        /// </summary>
        private void Warp(int player,Vector3 position,Quaternion rotation)
        { plugin.Emit(new ChaosPacket{kind="gatewarp",player=player,position=position,rotation=rotation}); }
        /// <summary>
        /// Kills each current driver through the plugin and broadcasts an explosion packet for the
        /// effect.
        /// </summary>
        private void ExplodeDrivers()
        { foreach(int id in Drivers().ToArray()) { plugin.Kill(id,-1,"Chaos Gate: Explosive Finish"); plugin.Emit(new ChaosPacket{kind="explosion",player=id}); } }

        /// <summary>
        /// Full reset. Hidden obstacles are restored before the map is cleared so none stay
        /// invisible, and lastPhysics restarts from now so the next tick measures its step from
        /// this moment.
        /// </summary>
        internal void Clear()
        { physics.Clear(); lastPhysics=Time.unscaledTime; foreach(var item in suppressed.Values) SetSuppressed(item,false); suppressed.Clear(); cleanDrivers.Clear(); cleanEnd=0; trapHellPositions.Clear(); trapHellRemaining=0; trapHellFailedTicks=0; }
    }
}
