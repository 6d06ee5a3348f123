/*
 * Runs the Workshop card module as a BepInEx plugin. It registers sixteen custom obstacle cards
 * with the extended core, then drives a host-authoritative sync layer over one named Netcode
 * message channel. Each frame, Update refreshes the card catalog and its hash, rebinds to the
 * current NetworkManager, has clients repeat a hello until the host welcomes them, and lets the
 * host open and close rounds and broadcast state. Client actions go through Request to RequestFrom
 * on the host, which checks session, handshake and player ownership. Host results go out through
 * Emit, and Apply routes them by kind to the portal, depot, flipper, relocate and world helpers.
 */
using BepInEx;
using BepInEx.Unity.Mono;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Game;
using Game.Scores;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Playables;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanleVo.RaceWorkshop
{
    [BepInPlugin(Guid, "CyvoLio.Expanded", "1.1.26")]
    [BepInDependency("cyvolio.extendedcore", "1.0.3")]
    [BepInIncompatibility("lanlevo.raceworkshop")]
    [BepInIncompatibility("lanlevo.tankcards")]
    [BepInIncompatibility("lanlevo.chaoscards")]
    [BepInIncompatibility("lanlevo.chaossystems")]
    // Run after native UI setup without racing later UIManager initialization.
    [DefaultExecutionOrder(32000)]
    public sealed class WorkshopPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id and, with a version suffix, as the message channel name, so
        /// host and clients must share the same value.
        /// </summary>
        public const string Guid = "cyvolio.expanded";
        public const string Channel = Guid + ".v1";
        /// <summary>
        /// Parallel with Descriptions: the array index is the card number used throughout. For
        /// example, 6 and 11 are the placement cards, 7 and 15 the next-race modifiers, and 12 the
        /// Stop Light matched by kind 12 in TrafficViolation.
        /// </summary>
        internal static readonly string[] Names = {
"The Pickup","The Delivery","The Dash Recovery","The Reloader","The One-way","The Drawbridge","The Relocate","The Random","Stunt Hoop","The Flipper","The Portal","The Duplicate","The Stop Light","The Rotation","The Nuke","The Vertigo"};
        internal static readonly string[] Descriptions = {
"Place a pickup and delivery point. Take the cargo to its marked delivery depot for bonus points.","Place a delivery depot. This should be an internal card, not selectable. Does nothing without a linked Pickup pad.","Restore a Dash to the player who drives over it.","Replenish ammo of the player who drives over it. Player must already have a weapon.","A gate that blocks travel in one direction, but allows it in the other.","Place a drawbridge on the track.","Move the selected objects and take ownership of them.","Next race: objects spawn periodically on valid course surfaces,","Place a stunt hoop. Jump through it and land cleanly to earn a stunt bonus.","Launches cars that drive over it.","Place two linked portal pads. Driving onto the entry teleports you to the exit, preserving speed and rotating your travel direction to match the exit.","Copy a group of placed objects.","Place a traffic light across the track. Crossing its line during red triggers a scoring penalty.","Place a freely rotating four-arm door inside an enclosure. Cars push its arms to turn it; entry and exit are open.","BOOM!","Next race: every player sees the track rotated sideways or upside down. Controls stay unchanged."};
        /// <summary>
        /// Round state shared by host and clients (epoch, round, active flag, modifiers); clients
        /// overwrite it from state packets.
        /// </summary>
        internal readonly WorkshopRules Rules=new WorkshopRules();
        /// <summary>
        /// Filled by EnsureCards from the core's card handles, keyed by card index, once each
        /// handle has a description.
        /// </summary>
        internal readonly Dictionary<int,ObstacleDescription> Cards=new Dictionary<int,ObstacleDescription>();
        private readonly Dictionary<int,CyvoLio.ExtendedCore.CardHandle> registeredCards=new Dictionary<int,CyvoLio.ExtendedCore.CardHandle>();
        internal static WorkshopPlugin Instance;
        internal WorkshopSettings Settings;
        internal WorkshopWorld World;
        internal WorkshopRelocate Relocate;
        internal WorkshopFlippers Flippers;
        internal WorkshopPortals Portals;
        internal WorkshopDepots Depots;
        internal readonly Dictionary<LocalizedString,string>Text=new Dictionary<LocalizedString,string>();
        /// <summary>
        /// Incremented before each dash or death request, so every stat packet from this client
        /// carries a distinct id.
        /// </summary>
        private int statisticsSequence;
        /// <summary>
        /// Keyed by epoch, Stop Light object id and offender index; holds the last penalty time for
        /// the 2.5 second repeat window.
        /// </summary>
        private readonly Dictionary<string,float>trafficCooldown=new Dictionary<string,float>();
        private readonly List<Texture2D>icons=new List<Texture2D>();
        private Harmony harmony;
        private NetworkManager network;
        /// <summary>
        /// Client ids that passed the hello check, mapped to the hash they matched; Emit and
        /// RequestFrom accept only entries equal to the current hash.
        /// </summary>
        private readonly Dictionary<ulong,string>peers=new Dictionary<ulong,string>();
        /// <summary>
        /// Player indexes that already chose a delayed modifier this round; cleared at round start
        /// and mirrored to clients through state packets.
        /// </summary>
        private readonly HashSet<int>acked=new HashSet<int>();
        /// <summary>
        /// session is a fresh host id per binding that clients adopt from the welcome; hash is the
        /// catalog signature compared during the handshake.
        /// </summary>
        private string session,hash;
        private int catalogCount;
        private bool acknowledged;
        /// <summary>
        /// Next unscaled times for the client hello (every 1 s), the car frame (every 0.08 s) and
        /// the host state broadcast (every 0.5 s).
        /// </summary>
        private float helloAt,frameAt,stateAt;

        internal string Signature=>hash;
        /// <summary>
        /// True only while bound to a listening server, so it turns false as soon as Bind drops the
        /// manager.
        /// </summary>
        internal bool Host=>network&&network.IsListening&&network.IsServer;
        internal bool Racing=>CyvoLio.ExtendedCore.CoreGame.IsState(GameManager.GameState.Racing);
        /// <summary>
        /// Linear search by network player index; yields null when no GameManager exists or no
        /// player matches.
        /// </summary>
        internal static PlayerData Player(int id)=>GameManager.instance?GameManager.Players.FirstOrDefault(p=>p&&p.playerIndex.Value==id):null;
        internal static double Now=>Time.unscaledTimeAsDouble;
        internal BepInEx.PluginInfo ModuleInfo=>Info;
        internal BepInEx.Logging.ManualLogSource ModuleLogger=>Logger;
        internal void Note(string text){Logger.LogInfo(text);}

        private void Awake()
        {
            Instance=this;
            CyvoLio.ExtendedCore.CorePlugin.Instance.RegisterModule(Guid,"1.1.26");
            RegisterCards();CyvoLio.ExtendedCore.CorePlugin.Instance.PlayerTeleported+=DriverTeleported;
            // Migration runs before WorkshopSettings reads the same config.
            CyvoLio.Expanded.ExpandedConfig.MigrateWorkshop(Config);
            Settings=new WorkshopSettings(Config);World=new WorkshopWorld(this);Relocate=new WorkshopRelocate(this);Flippers=new WorkshopFlippers(this);Portals=new WorkshopPortals(this);Depots=new WorkshopDepots(this);
            CyvoLio.Expanded.ExpandedModules.Start(this);
            harmony=new Harmony(Guid);
            CyvoLio.Expanded.ExpandedPatches.Apply(harmony,typeof(WorkshopPlugin));
            // The portal guard is installed after Portals exists and shares the plugin's Harmony
            // instance, so UnpatchSelf removes it too.
            Portals.InstallChaosGuard(harmony);
            gameObject.AddComponent<WorkshopTrafficFeedback>();
            gameObject.AddComponent<WorkshopVertigo>();Note("CyvoLio.Expanded 1.1.26 loaded; native lobby joining restored.");
        }

        internal static string CardId(int i)=>WorkshopCardIdentity.Id(i);

        /// <summary>
        /// Returns the position in Names whose CardId equals id, or -1 when none matches.
        /// </summary>
        internal int CardIndex(string id)
        {
            for(int i=0;i<Names.Length;i++)
                if(id==CardId(i))return i;
            return -1;
        }

        internal ObstacleDescription Description(string id)
        {
            var m=ObstacleManager.instance;if(!m)return null;
            // Searches allowed and then hidden descriptions, treating a null hidden array as
            // empty; returns null when there is no ObstacleManager.
            return m.allowedObstacleDescriptions.Concat(m.hiddenObstacleDescriptions??new ObstacleDescription[0]).FirstOrDefault(x=>x&&x.id==id);
        }

        private void RegisterCards()
        {
            for(int i=0;i<Names.Length;i++)
            {
                // Copied per iteration so each lambda below captures its own card number rather
                // than the shared loop variable.
                int id=i;
                // Card 1 is hidden. Cards 6 and 11 use placement confirmation, 7 and 15 delayed
                // selection, and the rest are immediate. Cards 7 and 14 are Legendary and the rest
                // Epic. When spawned, 6 and 11 get their delete trigger radius from the MoveRadius
                // or DuplicateRadius setting.
                var handle=CyvoLio.ExtendedCore.CoreCards.Register(new CyvoLio.ExtendedCore.CardDefinition{
                    Id=CardId(id),ModuleId=Guid,Name=Names[id],Description=Descriptions[id],Hidden=id==1,
                    Template=id==6||id==11?CyvoLio.ExtendedCore.CardTemplate.PlacementConfirmation:
                        id==7||id==15?CyvoLio.ExtendedCore.CardTemplate.DelayedSelection:CyvoLio.ExtendedCore.CardTemplate.Immediate,
                    LegacyAffixTag=WorkshopCardIdentity.LegacyTag(id),
                    ResolveRarity=()=>{
                        // For card 14, rarity follows a native description with a fixed id
                        // whenever that description is loaded; otherwise the fallback on the next
                        // line applies.
                        if(id==14){var native=Description("f838685b-9dcb-42e8-a85a-beabccf2150d");if(native)return native.rarity;}
                        return id==7||id==14?ObstacleDescription.ObstacleRarity.Legendary:ObstacleDescription.ObstacleRarity.Epic;},
                    Rarity=id==7||id==14?ObstacleDescription.ObstacleRarity.Legendary:ObstacleDescription.ObstacleRarity.Epic,
                    LoadArtwork=()=>WorkshopArtwork.Load(id,Info.Location,()=>WorkshopIcons.Create(id),message=>Logger.LogWarning(message)),
                    Attach=item=>item.Obstacle.gameObject.AddComponent<WorkshopObject>().Init(item.Obstacle,id,item.Visual),
                    ModifierSelected=player=>SelectedModifier(player,id),
                    NetworkSpawned=spawned=>{if(id==6||id==11)
                    {var e=spawned as ObstacleDelete;if(e)e.triggerSphere.radius=(float)Settings[id==11?"DuplicateRadius":"MoveRadius"];}}
                });
                // Dictionary.Add throws on a duplicate key, so registration must happen once per
                // plugin instance.
                registeredCards.Add(id,handle);
            }
        }

        internal void EnsureCards()
        {
            // Runs every frame from Update and also from CanStart; descriptions are copied only
            // once the core has created them.
            CyvoLio.ExtendedCore.CoreCards.EnsureCatalog();
            foreach(var pair in registeredCards)
                if(pair.Value.Description)Cards[pair.Key]=pair.Value.Description;
            var m=ObstacleManager.instance;
            // The hash is recomputed only when the number of allowed descriptions differs from the
            // count seen at the last hash.
            if(m&&m.allowedObstacleDescriptions!=null&&catalogCount!=m.allowedObstacleDescriptions.Length)CatalogHash();
        }

        /// <summary>
        /// Core callback on every teleport: clears the world's portal travel record for that player
        /// index, then notifies the compatibility layer.
        /// </summary>
        private void DriverTeleported(int id){if(World!=null)World.ForgetPortalTravel(id);
            WorkshopCompatibility.PortalTravel(id);
        }

        private static LocalizedString Copy(LocalizedString s)=>s==null?new LocalizedString():
            new LocalizedString{TableReference=s.TableReference,TableEntryReference=s.TableEntryReference};

        private void CatalogHash()
        {
            catalogCount=ObstacleManager.instance.allowedObstacleDescriptions.Length;
            // For example, ids a and b give "CyvoLio.Expanded/1.1.26|a|b", and a destroyed entry
            // contributes "null". Hashes therefore match only for the same version and the same
            // ordered catalog.
            string normalised="CyvoLio.Expanded/1.1.26|"+string.Join("|",ObstacleManager.instance.allowedObstacleDescriptions.Select(d=>d?d.id.ToString():"null").ToArray());
            // SHA-256 of the UTF-8 text, written as uppercase hex without dashes; this string is
            // the handshake value.
            using(SHA256 s=SHA256.Create())hash=BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(normalised))).Replace("-","");
        }

        private void Bind()
        {
            var manager=NetworkManager.Singleton;
            // Nothing to do while still bound to the same listening manager; every other case
            // tears down the old binding first.
            if(manager==network&&manager&&manager.IsListening)return;
            if(network&&network.CustomMessagingManager!=null)network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
            // Dropping a binding forgets peers, handshake and session and resets round state,
            // including epoch, so a new connection starts at zero.
            network=null;peers.Clear();acknowledged=false;
            session=null;Reset();Rules.epoch=Rules.round=0;
            if(!manager||!manager.IsListening)return;
            // Only the host creates a session; clients receive theirs in the welcome packet.
            network=manager;session=Host?System.Guid.NewGuid().ToString("N"):null;WorkshopCompatibility.NewNetwork();
            Settings.Reload();
            network.CustomMessagingManager.RegisterNamedMessageHandler(Channel,Receive);
            // Zero makes a client send its hello on the next Update.
            helloAt=0;
        }

        private void Update()
        {
            WorkshopRoundDiagnostics.Tick(this);
            // Catalog refresh and rebinding run before the early return, so the hash and binding
            // exist before any traffic is sent.
            EnsureCards();Bind();
            // Nothing below runs, helper ticks included, until a network, the game's network
            // variables and the catalog hash all exist.
            if(!network||!GameManager.instance||!GameManager.instance.networkVariables||hash==null)return;
            // Clients repeat the hello once per second until a welcome sets acknowledged.
            if(!Host&&!acknowledged&&Time.unscaledTime>=helloAt)
            {
                helloAt=Time.unscaledTime+1;Send(0,new WorkshopPacket{kind="hello",hash=hash});
            }
            var state=GameManager.instance.networkVariables.state.Value;
            if(Host)
            {
                // A round opens when the game is in Roulette with rules inactive; the active flag
                // then keeps it from reopening during the same Roulette phase.
                if(state==GameManager.GameState.Roulette&&!Rules.active)
                {
                    World.FlushRound();
                    // The native round value is already incremented here.
                    Rules.Begin(GameManager.instance.networkVariables.roundIndex.Value);
                    // Integer Range excludes the upper bound, so the angle is 90, 180 or 270.
                    Rules.vertigoAngle=90*UnityEngine.Random.Range(1,4);
                    // The first snapshot publishes what Rules.Begin set, before World.Begin runs;
                    // the second carries whatever World.Begin changed.
                    acked.Clear();State();World.Begin();State();
                }
                // Any state other than Roulette or Racing closes an active round.
                if(Rules.active&&state!=GameManager.GameState.Roulette&&state!=GameManager.GameState.Racing)End();
                // Periodic snapshots every half second let clients that missed a packet converge.
                if(Time.unscaledTime>=stateAt){stateAt=Time.unscaledTime+.5f;State();}
            }
            if(Racing&&Rules.active&&Time.unscaledTime>=frameAt)
            {
                // Each locally owned car reports position, velocity, rotation, grounding and
                // portal travel version about 12.5 times a second; the host checks and
                // rebroadcasts it.
                frameAt=Time.unscaledTime+.08f;
                foreach(var player in GameManager.Players.Where(x=>x&&x.IsOwner&&x.controller))
                {
                    var c=player.controller;
                    Request(new WorkshopPacket{kind="frame",player=player.playerIndex.Value,travel=Portals.Version(player.playerIndex.Value),position=c.sphereRigidbody.position,velocity=c.sphereRigidbody.velocity,rotation=c.car.rotation,ground=c.OnGround});
                }
            }
            Portals.Tick();
            Depots.Tick();
            Flippers.Tick();
            World.Tick();
            Relocate.Tick();
            WorkshopLobby.Refresh();
        }

        internal void RecordDash(PlayerData player)
        {
            // Only the owning side reports, and only during an active racing round.
            if(!player||!player.IsOwner||!Rules.active||!Racing)return;
            Request(new WorkshopPacket{kind="statdash",player=player.playerIndex.Value,id=++statisticsSequence});
        }

        internal void RecordDeath(PlayerData player,Obstacle source)
        {
            if(!player||!player.IsOwner||!Rules.active||!Racing)return;
            // number is the remaining life count clamped at zero. objectId is MaxValue when no
            // obstacle caused the death, and other is the current kill credit token.
            Request(new WorkshopPacket{kind="statdeath",player=player.playerIndex.Value,id=++statisticsSequence,
                objectId=source?source.NetworkObjectId:ulong.MaxValue,number=Mathf.Max(0,player.lifeCount.Value),other=WorkshopKillCredit.CurrentToken});
        }

        internal void SelectedModifier(PlayerData player,int card)
        {
            // Host only, cards 7 and 15 only; HashSet.Add returns false for a player index that
            // already chose this round, so each player queues at most one modifier.
            if(!Host||!player||(card!=7&&card!=15)||!acked.Add(player.playerIndex.Value))return;
            Rules.QueueModifier(card);Note(Names[card]+" queued for player="+player.playerIndex.Value);State();
        }

        internal void Request(WorkshopPacket packet)
        {
            packet.session=session;packet.epoch=Rules.epoch;
            // The host feeds its own requests through RequestFrom with its local client id, so the
            // same checks apply. Clients send to server id 0 only after the welcome; until then
            // requests are dropped.
            if(Host)RequestFrom(network.LocalClientId,packet);else if(acknowledged)Send(0,packet);
            else if(packet.kind=="nukeignite")CyvoLio.ExtendedCore.CorePlugin.Instance
                .ContactDiagnostic("Nuke request waiting for Expanded compatibility handshake");
        }

        internal void Emit(WorkshopPacket packet)
        {
            if(!Host)return;packet.session=session;packet.epoch=Rules.epoch;Apply(packet);
            // The host applies the packet itself first, then forwards it only to connected peers
            // whose handshake matched the current hash.
            foreach(ulong id in network.ConnectedClientsIds)if(id!=network.LocalClientId&&peers.ContainsKey(id)&&peers[id]==hash)Send(id,packet);
        }

        internal void Send(ulong id,WorkshopPacket packet)
        {
            // Host rebinding can replace network while a frame is queued.
            if(!network||!network.IsListening)return;
            // Non-hello packets carry the sender's session, which is how the host's welcome
            // delivers its session to a client.
            if(packet.kind!="hello")packet.session=session;
            string raw=JsonUtility.ToJson(packet);
            // JSON longer than 18000 characters is not sent, matching the receive limit.
            if(raw.Length>18000)return;
            CyvoLio.ExtendedCore.CoreWire.Send(network,Channel,id,raw);
        }

        private void Receive(ulong sender,FastBufferReader reader)
        {
            // Input is bounded at 65536 bytes and 18000 characters before parsing; any exception
            // is logged and the packet ignored.
            try { if(reader.Length>65536)return;reader.ReadValueSafe(out string raw); if(raw==null||raw.Length>18000)return;
                WorkshopPacket packet=JsonUtility.FromJson<WorkshopPacket>(raw); if(packet==null)return;
                // The host validates everything in RequestFrom; clients apply only what comes from
                // client id 0, the server.
                if(Host)RequestFrom(sender,packet);else if(sender==0)Apply(packet);
            }catch(Exception e){Logger.LogWarning("Workshop packet rejected: "+e.Message);}
        }

        private void RequestFrom(ulong sender,WorkshopPacket packet)
        {
            if(packet.kind=="hello")
            {
                // Hello is handled before the session check because a new client has no session
                // yet.
                if(!network.ConnectedClients.ContainsKey(sender))return;
                if(packet.hash!=hash){Send(sender,new WorkshopPacket{kind="denied",text="Race Workshop/card catalog differs from host; install the same mod set."});return;}
                // On a match the peer is recorded, then receives the welcome with settings, a full
                // state snapshot, and the world, history and relocate catch-up data.
                peers[sender]=hash;Send(sender,new WorkshopPacket{kind="welcome",hash=hash,values=Settings.Values()});Send(sender,Snapshot());
                World.Welcome(sender);World.SendHistory(sender);Relocate.Welcome(sender);return;
            }
            // Apart from hello, a packet needs the current session and must come from the host
            // itself or from a peer handshaken with the current hash.
            if(packet.session!=session||(sender!=network.LocalClientId&&(!peers.ContainsKey(sender)||peers[sender]!=hash)))
            {
                if(packet.kind=="nukeignite")CyvoLio.ExtendedCore.CorePlugin.Instance
                    .ContactDiagnostic("Nuke request rejected: Expanded session or peer mismatch");
                return;
            }
            PlayerData player=Player(packet.player);
            // The named player must exist and be owned by the sending client, so a client can act
            // only for its own cars.
            if(!player||player.OwnerClientId!=sender)
            {
                if(packet.kind=="nukeignite")CyvoLio.ExtendedCore.CorePlugin.Instance
                    .ContactDiagnostic("Nuke request rejected: player ownership mismatch");
                return;
            }
            // These cancel and relocate kinds are handled before the epoch and racing checks
            // further down.
            if(packet.kind=="depotcancel"){Depots.CancelRequest(player,packet);return;}
            if(packet.kind=="portalcancel"){Portals.CancelRequest(player,packet);return;}
            if(packet.kind=="relocatepreview"||packet.kind=="relocatecancel"){Relocate.Request(player,packet);return;}
            // A death counts in the current epoch while racing or while the world still accepts
            // final stats, with a life count from 0 to 1000; cargo is dropped only while the round
            // is active.
            if(packet.kind=="statdeath")
            {
                // Reject only out-of-range/spoofed payloads.
                if(packet.epoch==Rules.epoch&&(Rules.active&&Racing||World.AcceptingFinalStats)&&
                    WorkshopRules.Finite(packet.number)&&packet.number>=0&&packet.number<=1000)
                {
                    World.Death(player,packet.id,packet.objectId,(int)packet.number,packet.other);
                    if(Rules.active)World.DropCargo(packet.player);
                }
                return;
            }
            // Every remaining kind requires the current epoch in an active racing round.
            if(packet.epoch!=Rules.epoch||!Rules.active||!Racing)return;
            // A frame is accepted only when its portal travel version matches the host's, every
            // value is finite, and the position lies within 15 units of the host's copy of that
            // car; a report 20 units off is ignored.
            if(packet.kind=="frame"&&packet.travel==Portals.Version(packet.player)&&Valid(packet.position)&&Valid(packet.velocity)&&
               Valid(new Vector3(packet.rotation.x,packet.rotation.y,packet.rotation.z))&&!float.IsNaN(packet.rotation.w)&&
               Mathf.Abs(packet.rotation.w)<=2&&player.controller&&
               Vector3.Distance(packet.position,player.controller.sphereRigidbody.position)<=15)
            {
                // Accepted frames confirm portal travel, then get velocity capped at 160 and
                // rotation normalised before being rebroadcast as a car packet.
                Portals.ConfirmFrame(packet.player);
                packet.velocity=Vector3.ClampMagnitude(packet.velocity,160);
                packet.rotation=Quaternion.Normalize(packet.rotation);
                Emit(new WorkshopPacket{kind="car",player=packet.player,position=packet.position,velocity=packet.velocity,
                    rotation=packet.rotation,ground=packet.ground});
            }
            // Impact strength must be positive and finite, from a player with a stored frame.
            if(packet.kind=="impact"&&packet.number>0&&WorkshopRules.Finite(packet.number)&&World.Get(packet.player)!=null)
            {
                PlayerData other=packet.other>=0?Player(packet.other):null;
                // Example: a stored speed of 40 gives a limit of 65. If another car within radii
                // plus 3 units has a stored speed of 30, the limit becomes 95, so an impact of 90
                // passes and 100 is rejected.
                float maximum=World.Get(packet.player).velocity.magnitude+25;
                if(other&&other!=player&&other.controller&&
                   Vector3.Distance(other.controller.sphereRigidbody.position,player.controller.sphereRigidbody.position)<
                   other.controller.SphereRadius+player.controller.SphereRadius+3)
                {
                    var frame=World.Get(packet.other);if(frame!=null)maximum+=frame.velocity.magnitude;
                }
                // The overall limit never exceeds 320, whatever the speeds.
                if(packet.number<=Mathf.Min(320,maximum))
                {
                    // Dash impact credit needs the other car to pass the same distance test again.
                    World.Impact(packet.player,packet.number); if(other&&other!=player&&other.controller&&Vector3.Distance(other.controller.sphereRigidbody.position,player.controller.sphereRigidbody.position)<other.controller.SphereRadius+player.controller.SphereRadius+3)World.DashImpact(player,other);
                }
            }
            if(packet.kind=="statdash")World.Dash(player,packet.id);
            if(packet.kind=="cargodeath")World.DropCargo(packet.player);
            if(packet.kind=="nukeignite")WorkshopNuke.RequestIgnition(this,player,packet);
            if(packet.kind=="trafficviolation")TrafficViolation(player,packet.objectId);
        }

        private void TrafficViolation(PlayerData offender,ulong objectId)
        {
            // Penalties apply only on the host, in an active racing round, to a live, unfinished
            // offender that has a controller.
            if(!Host||!Racing||!Rules.active||!offender||offender.isDead.Value||offender.finishedRace.Value||!offender.controller)return;
            // Kind 12 is the Stop Light card; the object must be placed and match the reported
            // network id.
            WorkshopObject stop=World.objects.FirstOrDefault(o=>o&&o.kind==12&&o.Placed&&o.obstacle.NetworkObjectId==objectId);
            if(!stop)return;
            // Only odd three-second windows of the round clock count: elapsed 4.5 gives window 1
            // and proceeds, elapsed 7 gives window 2 and returns.
            if((int)(World.Elapsed/3f)%2!=1)return;
            // The offender must be within 9 units of the light's area on the host's side.
            if(Vector3.Distance(offender.controller.sphereRigidbody.position,stop.Area.position)>9)return;
            string key=Rules.epoch+":"+objectId+":"+offender.playerIndex.Value;
            // The same offender at the same light in the same epoch is penalised at most once per
            // 2.5 seconds.
            if(trafficCooldown.TryGetValue(key,out float last)&&Time.unscaledTime-last<2.5f)return;
            trafficCooldown[key]=Time.unscaledTime;
            var game=GameManager.instance;
            var scores=new List<PlayerScore>(game.networkVariables.scores.Value.values);
            // Adds a custom score chunk and recomputes the total but restores previousTotal, then
            // replaces or appends that player's entry in the copied list, matched by owner client
            // id and local index.
            Action<PlayerData,int> score=(target,points)=>{if(!target)return;var current=game.GetPlayerScore(target);int previous=current.previousTotal;
                current.AddChunk(new ScoreChunk{roundIndex=Rules.round,type=ScoreChunkType.CustomScore,
                    rank=target.rank.Value,score=points,scoreDisplay=points,scoreForceDisplay=true});
                current.UpdateTotal();current.previousTotal=previous;
                int k=scores.FindIndex(x=>x.playerId==target.OwnerClientId&&x.localPlayerIndex==target.LocalIndex);if(k<0)scores.Add(current);else scores[k]=current;};
            // The offender loses one point; the light's owner gains one unless they are the
            // offender.
            score(offender,-1);
            int ownerId=stop.obstacle.playerInfosIndex.Value;
            if(ownerId!=offender.playerIndex.Value)score(Player(ownerId),1);
            // Writing a new GameScores to the network variable publishes both changes in one
            // assignment.
            game.networkVariables.scores.Value=new GameScores(scores.ToArray());
            Note("Stop Light penalty confirmed: offender="+offender.playerIndex.Value+" owner="+ownerId);
            Emit(new WorkshopPacket{kind="trafficfeedback",player=offender.playerIndex.Value,other=ownerId});
        }

        internal static bool Valid(Vector3 v)=>WorkshopRules.Finite(v.x)&&WorkshopRules.Finite(v.y)&&WorkshopRules.Finite(v.z)&&v.sqrMagnitude<1e12f;
        private WorkshopPacket Snapshot()
        {
            // The snapshot holds rules, settings, modifier choices, the round clock and
            // highlights; the flipper, portal and depot helpers then add their own state.
            var p=new WorkshopPacket{kind="state",session=session,epoch=Rules.epoch,round=Rules.round,active=Rules.active,
                roadworks=Rules.roadworks,vertigo=Rules.vertigo,vertigoAngle=Rules.vertigoAngle,values=Settings.Values(),acked=acked.ToArray(),
                number=World.Elapsed,text=World.Highlights,clip=""};
            Flippers.Snapshot(p);Portals.Snapshot(p);Depots.Snapshot(p);
            return p;
        }

        /// <summary>
        /// Every host state broadcast is followed by a cargo sync.
        /// </summary>
        internal void State(){if(Host){Emit(Snapshot());World.SyncCargo();}}

        private void Apply(WorkshopPacket packet)
        {
            if(packet.kind=="denied"){Note(packet.text);return;}
            // Denied and welcome bypass the session test below; the welcome sets the session and
            // acknowledged flag that later packets need.
            if(packet.kind=="welcome"){session=packet.session;acknowledged=true;Settings.Apply(packet.values);return;}
            // Clients drop everything before the welcome, and anything carrying another session.
            if(!Host&&(!acknowledged||packet.session!=session))return;
            if(packet.kind=="state")
            {
                // Older epochs are ignored; an equal epoch still refreshes.
                if(packet.epoch<Rules.epoch)return;
                if(!Host)
                {
                    // A new epoch clears the previous round's world data on a client before the
                    // new values are copied.
                    if(Rules.epoch!=packet.epoch)World.ClearRound();
                    // Any angle other than 90 or 270 falls back to 180.
                    Rules.epoch=packet.epoch;Rules.round=packet.round;Rules.active=packet.active;Rules.roadworks=packet.roadworks;Rules.vertigo=packet.vertigo;Rules.vertigoAngle=packet.vertigoAngle==90||packet.vertigoAngle==270?packet.vertigoAngle:180;Settings.Apply(packet.values);World.Clock(packet.number);World.Highlights=packet.text??"";
                }
                // This part runs on the host too, because Emit applies the host's own snapshots
                // locally.
                acked.Clear();if(packet.acked!=null)foreach(int p in packet.acked)acked.Add(p);Flippers.Synchronize(packet);Portals.Synchronize(packet);Depots.Synchronize(packet);return;
            }
            // These kinds are routed before the epoch check. The order matters: relocatedpose must
            // match before the wider relocate prefix, and portalwarp is held until after the epoch
            // check.
            if(packet.kind=="historypart"){World.ReceiveHistory(packet);return;}
            if(packet.kind.StartsWith("depot")){Depots.Event(packet);return;}
            if(packet.kind=="relocatedpose"){World.RememberMove(packet.objectId,packet.position,packet.rotation,packet.scale);return;}
            if(packet.kind.StartsWith("relocate")){Relocate.Event(packet);return;}
            if(packet.kind.StartsWith("portal")&&packet.kind!="portalwarp"){Portals.Event(packet);return;}
            if(packet.epoch!=Rules.epoch)return;
            if(packet.kind=="trafficfeedback"){WorkshopTrafficFeedback.Show(packet.player,packet.other);return;}
            if(packet.kind=="portalwarp"){Portals.Event(packet);return;}
            if(packet.kind.StartsWith("flipper")){Flippers.Event(packet);return;}
            if(packet.kind=="car"){World.Frame(packet);return;}
            if(packet.kind=="nukeignite"||packet.kind=="nukeblast"){WorkshopNuke.Receive(this,packet);return;}
            // Every kind not matched above goes to the world handler.
            World.Event(packet);
        }

        internal bool CanStart()
        {
            // Clients can always start. The host first refreshes the catalog so the hash is
            // current, then waits until every other connected client has a handshake matching it.
            if(!Host)return true;EnsureCards();
            bool ok=network.ConnectedClientsIds.All(i=>i==network.LocalClientId||(peers.ContainsKey(i)&&peers[i]==hash));
            if(!ok)Note("Waiting for every client's Workshop compatibility handshake.");
            return ok;
        }
        /// <summary>
        /// World.End runs before Rules.End, and the closed state is then broadcast.
        /// </summary>
        internal void End(){if(!Host||!Rules.active)return;World.End();Rules.End();State();}

        internal void Reset()
        {
            // Each helper is skipped while it has not been created.
            if(Portals!=null)Portals.Reset();
            if(Depots!=null)Depots.Reset();
            Rules.Reset();acked.Clear();if(World!=null)World.MatchReset();
            if(Relocate!=null)Relocate.Clear();
        }
        /// <summary>
        /// Host only: steps the option within its min and max, saves it to config and broadcasts
        /// the new values.
        /// </summary>
        internal void Setting(int index,int delta)
        {if(!Host)return;WorkshopOption o=Settings.options[index];o.value=WorkshopSettingSteps.Change(o.key,o.value,delta,o.min,o.max);o.config.Value=o.value;Config.Save();State();}
        internal void Defaults()
        {if(!Host)return;foreach(WorkshopOption o in Settings.options){o.value=o.defaultValue;o.config.Value=o.value;}Config.Save();State();}

        internal void Score()
        {
            // Runs only on the host, after a round has closed and when CommitScore allows it;
            // epoch 0 means no round has run since binding.
            if(!Host||Rules.active||Rules.epoch==0||!Rules.CommitScore())return;
            var game=GameManager.instance;var scores=new List<PlayerScore>(game.networkVariables.scores.Value.values);
            foreach(var item in Rules.stats.ToArray())
            {
                // Players with a final bonus of zero or less, or whose driver no longer resolves,
                // receive nothing.
                PlayerData player=World.StatDriver(item.Key);int final=World.ActualBonus(item.Key);
                if(final<=0||!player)continue;
                var score=game.GetPlayerScore(player);int old=score.previousTotal;
                score.AddChunk(new ScoreChunk{roundIndex=Rules.round,type=ScoreChunkType.CustomScore,rank=player.rank.Value,score=final,scoreDisplay=final,scoreForceDisplay=true});
                // previousTotal is restored after UpdateTotal, so the earlier total stays as it
                // was.
                score.UpdateTotal();score.previousTotal=old;
                int i=scores.FindIndex(s=>s.playerId==player.OwnerClientId&&s.localPlayerIndex==player.LocalIndex);if(i<0)scores.Add(score);else scores[i]=score;
            }
            game.networkVariables.scores.Value=new GameScores(scores.ToArray());
        }

        private void OnDestroy()
        {WorkshopCardArtwork.Clear();if(CyvoLio.ExtendedCore.CorePlugin.Instance)
                CyvoLio.ExtendedCore.CorePlugin.Instance.PlayerTeleported-=DriverTeleported;
            // Teardown unregisters the channel handler, removes this plugin's Harmony patches and
            // resets round state.
            CyvoLio.Expanded.ExpandedModules.Stop();if(network&&network.CustomMessagingManager!=null)network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);if(harmony!=null)harmony.UnpatchSelf();Reset();
            // Clears the static instance only when it still points at this plugin.
            foreach(var t in icons)if(t)Destroy(t);if(Instance==this)Instance=null;}
    }
}
