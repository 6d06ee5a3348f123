/*
 * Hosts a BepInEx plugin that registers the workshop cards with the core card registry, creates
 * the gameplay helpers and runs a host-authoritative packet relay over one named Netcode message
 * channel. Each client sends a hello carrying a SHA-256 hash of the allowed obstacle catalog, once
 * a second, until the host answers with welcome or denied. Only peers whose hash matches receive
 * relayed packets. Clients route requests through Request. The host checks session, epoch,
 * ownership and physical plausibility in RequestFrom, then rebroadcasts accepted results with
 * Emit, which also applies them locally. Update drives the round lifecycle and a half-second state
 * snapshot, while Score and TrafficViolation write chunks straight into the networked score array.
 */
using BepInEx;
using BepInEx.Unity.Mono;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Game;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System;
using Game.Scores;
using Obstacles;
using Player;
using CyvoLio.ExtendedCore;
using CyvoLio.Expanded;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace LanleVo.RaceWorkshop;

[BepInPlugin(Guid, "CyvoLio.Expanded", "1.1.32")]
[BepInDependency("cyvolio.extendedcore", ">=1.0.3 <2.0.0")]
[BepInIncompatibility("lanlevo.raceworkshop")]
[BepInIncompatibility("lanlevo.tankcards")]
[BepInIncompatibility("lanlevo.chaoscards")]
[BepInIncompatibility("lanlevo.chaossystems")]
[DefaultExecutionOrder(32000)]
public sealed class WorkshopPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Channel is built from Guid, so the message name follows the plugin id; the ".v1" suffix
    /// keeps this packet format on its own channel name.
    /// </summary>
    public const string Guid = "cyvolio.expanded", Channel = Guid + ".v1";
    /// <summary>
    /// Set first in Awake and cleared in OnDestroy only while it still points at this instance.
    /// </summary>
    internal static WorkshopPlugin Instance;
    /// <summary>
    /// A card's index is its position here, and Descriptions must keep the same length and order.
    /// Code elsewhere tests raw indices: 1 is hidden, 6 and 11 use the relocate template, 7 and
    /// 15–19 are queued modifiers, 12 is the stop light that TrafficViolation looks for, and 14
    /// takes its rarity from an existing description.
    /// </summary>
    internal static readonly string[] Names = ["The Pickup","The Delivery","The Dash Recovery","The Reloader","The One-way","The Drawbridge","The Relocate","The Random","Stunt Hoop","The Flipper","The Portal","The Duplicate","The Stop Light","The Rotation","The Nuke","The Vertigo","The Energy Drink","The Energy Drinks","The Rocket Booster","The Rocket Boosters","The UFO","The Weapon Dispenser","The Modifier Dispenser"];
    internal static readonly string[] Descriptions = ["Place a pickup and delivery point. Take the cargo to its marked delivery depot for bonus points.","Place a delivery depot. This should be an internal card, not selectable. Does nothing without a linked Pickup pad.","Restore a Dash to the player who drives over it.","Replenish ammo of the player who drives over it. Player must already have a weapon.","A gate that blocks travel in one direction, but allows it in the other.","Place a drawbridge on the track.","Move the selected objects and take ownership of them.","Next race: objects spawn periodically on valid course surfaces,","Place a stunt hoop. Jump through it and land cleanly to earn a stunt bonus.","Launches cars that drive over it.","Place two linked portal pads. Driving onto the entry teleports you to the exit, preserving speed and rotating your travel direction to match the exit.","Copy a group of placed objects.","Place a traffic light across the track. Crossing its line during red triggers a scoring penalty.","Place a freely rotating four-arm door inside an enclosure. Cars push its arms to turn it; entry and exit are open.","BOOM!","Next race: every player sees the track rotated sideways or upside down. Controls stay unchanged.","Gives you flight","Gives everyone flight","Next race: mount a ludicrous roof rocket. Honk for a brief, nearly uncontrollable blast of speed.","Next race: EVERY player gets a ridiculous roof rocket. Honk to ignite yours!","Place a hovering flying saucer. Its tractor beam periodically activates and violently drags nearby cars toward it.","Place a random weapon pickup that recharges after collection. Honk to use the collected weapon; its ammunition and cooldown are host controlled.","Place a holographic card pickup that grants a random valid modifier for this race. All-player modifiers still affect everyone."];

    internal WorkshopSettings Settings;
    internal readonly WorkshopRules Rules = new();
    /// <summary>
    /// Filled by EnsureCards, keyed by card index, and only for handles whose Description already
    /// exists.
    /// </summary>
    internal readonly Dictionary<int, ObstacleDescription> Cards = [];
    private readonly Dictionary<int, CardHandle> registeredCards = [];
    internal readonly Dictionary<LocalizedString, string> Text = [];
    internal WorkshopWorld World;
    internal WorkshopRelocate Relocate;
    /// <summary>
    /// Highest epoch a client has seen closed by the host. A later active state with an epoch at or
    /// below it is ignored, so a delayed packet cannot reopen a finished round. -1 means none, and
    /// Bind restores it.
    /// </summary>
    private int lastClosedFlightEpoch = -1;
    /// <summary>
    /// Keyed "epoch:objectId:playerIndex", so each stop light penalises each driver at most once
    /// per 2.5 seconds within a round.
    /// </summary>
    private readonly Dictionary<string, float> trafficCooldown = [];
    internal WorkshopFlippers Flippers;
    /// <summary>
    /// Last accepted flap time per player index; RequestFrom relays at most one flap per player
    /// every 0.12 seconds.
    /// </summary>
    private readonly Dictionary<int, float> flightFlapCooldown = [];
    /// <summary>
    /// Uppercase hex SHA-256 of the catalog. It stays null until CatalogHash runs, and Update does
    /// no networking while it is null.
    /// </summary>
    internal string Signature => hash;
    internal WorkshopFlight Flight;
    internal WorkshopRocketBooster Rocket;
    internal WorkshopDispensers Dispensers;
    internal WorkshopPortals Portals;
    internal WorkshopDepots Depots;
    /// <summary>
    /// Incremented for every dash or death report and sent as the packet id.
    /// </summary>
    private int statisticsSequence;
    private readonly List<Texture2D> icons = [];
    private Harmony harmony;
    private NetworkManager network;
    /// <summary>
    /// session is a random id created by the host in Bind; a client learns it from the welcome
    /// packet, and every later packet must carry it.
    /// </summary>
    private string session, hash;
    /// <summary>
    /// Maps a client id to the hash it sent in an accepted hello; only entries equal to the current
    /// hash count as compatible.
    /// </summary>
    private readonly Dictionary<ulong,string> peers = [];
    /// <summary>
    /// Length of the allowed description list when the hash was last computed; EnsureCards rehashes
    /// when the length changes.
    /// </summary>
    private int catalogCount;
    /// <summary>
    /// Client side only: set by welcome, it stops the hello retries and lets Request send to the
    /// host.
    /// </summary>
    private bool acknowledged;
    /// <summary>
    /// Next unscaled times for the hello retry (every 1 s), the frame report (every 0.08 s) and the
    /// host state broadcast (every 0.5 s).
    /// </summary>
    private float helloAt, frameAt, stateAt;
    /// <summary>
    /// Player indices that already had a modifier card queued this race. Cleared at round start,
    /// and on clients replaced by each host snapshot.
    /// </summary>
    private readonly HashSet<int> acked = [];
    /// <summary>
    /// True only on a listening server, so every method guarded by Host does nothing on clients or
    /// while offline.
    /// </summary>
    internal bool Host => network && network.IsListening && network.IsServer;
    internal bool Racing => CoreGame.IsState(GameManager.GameState.Racing);

    /// <summary>
    /// Matches on the networked player index, not the list position; returns null when there is no
    /// GameManager or no match.
    /// </summary>
    static internal PlayerData Player(int id) => !GameManager.instance ? null : GameManager.Players.FirstOrDefault(p => p && p.playerIndex.Value == id);
    static internal double Now => Time.unscaledTimeAsDouble;
    internal PluginInfo ModuleInfo => Info;
    internal BepInEx.Logging.ManualLogSource ModuleLogger => Logger;
    internal void Note(string text) => Logger.LogInfo(text);

    /// <summary>
    /// Instance is set first so the static accessor is valid while the helpers are built. Cards are
    /// registered before Settings exists; their NetworkSpawned callbacks read Settings only later,
    /// when invoked. Harmony patches go in after the helpers are created, and the components are
    /// added last.
    /// </summary>
    void Awake()
    {
        Instance = this;
        CorePlugin.Instance.RegisterModule(Guid, "1.1.32");
        RegisterCards();
        CorePlugin.Instance.PlayerTeleported += DriverTeleported;
        ExpandedConfig.MigrateWorkshop(Config);
        Settings = new WorkshopSettings(Config);
        World = new WorkshopWorld(this);
        Relocate = new WorkshopRelocate(this);
        Flippers = new WorkshopFlippers(this);
        Portals = new WorkshopPortals(this);
        Depots = new WorkshopDepots(this);
        ExpandedModules.Start(this);
        harmony = new Harmony(Guid);
        ExpandedPatches.Apply(harmony,typeof(WorkshopPlugin));
        Portals.InstallChaosGuard(harmony);
        gameObject.AddComponent<WorkshopTrafficFeedback>();
        gameObject.AddComponent<WorkshopVertigo>();
        Flight = gameObject.AddComponent<WorkshopFlight>();
        Rocket = gameObject.AddComponent<WorkshopRocketBooster>();
        Dispensers = gameObject.AddComponent<WorkshopDispensers>();
        Note("CyvoLio.Expanded 1.1.32 loaded; native lobby joining restored.");
    }
    static internal string CardId(int i) => WorkshopCardIdentity.Id(i);
    /// <summary>
    /// Linear scan comparing card ids; returns -1 when no card matches.
    /// </summary>
    internal int CardIndex(string id) { for (int i=0;i<Names.Length;i++) if (id==CardId(i)) return i; return -1; }
    internal ObstacleDescription Description(string id)
    {
        // Searches both allowed and hidden descriptions, treating a null hidden list as empty;
        // returns null when there is no ObstacleManager or no id matches.
        ObstacleManager m=ObstacleManager.instance; return !m ? null : m.allowedObstacleDescriptions.Concat(m.hiddenObstacleDescriptions??[]).FirstOrDefault(x=>x && x.id==id);
    }
    void RegisterCards()
    {
        for(int index=0;index<Names.Length;index++)
        {
            // Copying the index gives every lambda its own captured value. A for-loop variable is
            // shared by all closures, so without the copy each callback would see Names.Length.
            // Card 14 resolves its rarity from an existing description with a fixed id when that
            // description is present, and otherwise from CardRarity. Cards 6 and 11 resize the
            // delete trigger sphere on spawn, using DuplicateRadius for 11 and MoveRadius for 6.
            int card=index;
            CardHandle handle=CoreCards.Register(new CardDefinition
            {
                Id=CardId(card), ModuleId=Guid, Name=Names[card], Description=Descriptions[card], Hidden=card==1,
                Template=card==6||card==11?CardTemplate.DeleteTool:card==7||card==15||card==16||card==17||card==18||card==19?CardTemplate.Modifier:CardTemplate.Pickup,
                LegacyAffixTag=WorkshopCardIdentity.LegacyTag(card),
                ResolveRarity=() => {if(card==14&&Description("f838685b-9dcb-42e8-a85a-beabccf2150d") is var nuke&&nuke)return nuke.rarity; return CardRarity(card);},
                Rarity=CardRarity(card), LoadArtwork=()=>WorkshopArtwork.Load(card,Info.Location,()=>WorkshopIcons.Create(card),message=>Logger.LogWarning(message)),
                Attach=item=>item.Obstacle.gameObject.AddComponent<WorkshopObject>().Init(item.Obstacle,card,item.Visual),
                ModifierSelected=player=>SelectedModifier(player,card),
                NetworkSpawned=obstacle=>{if((card==6||card==11)&&obstacle is ObstacleDelete d&&d)d.triggerSphere.radius=Settings[card==11?"DuplicateRadius":"MoveRadius"];}
            });
            // Dictionary.Add throws on a duplicate key, so RegisterCards must run only once per
            // instance.
            registeredCards.Add(card,handle);
        }
        // Cards 16 and 18 are Uncommon, 7 and 14 are Rare, and every other card is Common; for
        // example, card 12 yields Common.
        static ObstacleDescription.ObstacleRarity CardRarity(int card)=>card is 16 or 18?ObstacleDescription.ObstacleRarity.Uncommon:card is 7 or 14?ObstacleDescription.ObstacleRarity.Rare:ObstacleDescription.ObstacleRarity.Common;
    }
    /// <summary>
    /// Runs every Update and from CanStart. It copies descriptions as they become available and
    /// rehashes only when the allowed list length changes; for example, a growth from 40 to 63
    /// entries produces a new hash.
    /// </summary>
    internal void EnsureCards()
    {
        CoreCards.EnsureCatalog();
        foreach(var pair in registeredCards) if(pair.Value.Description) Cards[pair.Key]=pair.Value.Description;
        ObstacleManager m=ObstacleManager.instance; if (m && m.allowedObstacleDescriptions!=null && catalogCount!=m.allowedObstacleDescriptions.Length) CatalogHash();
    }
    /// <summary>
    /// Handler for the core teleport event: the world and the compatibility layer both drop their
    /// portal-travel record for that player index.
    /// </summary>
    void DriverTeleported(int id)
    {
        World?.ForgetPortalTravel(id);
        WorkshopCompatibility.PortalTravel(id);
    }
    /// <summary>
    /// A null source yields an empty LocalizedString; otherwise a new instance that shares the
    /// table and entry references.
    /// </summary>
    static LocalizedString Copy(LocalizedString s)=>s==null?new():new LocalizedString{TableReference=s.TableReference,TableEntryReference=s.TableEntryReference};
    /// <summary>
    /// The fixed prefix makes the hash depend on this build's tag as well as the catalog. Null
    /// entries become "null" so later ids keep their positions, and the hash is order-sensitive.
    /// BitConverter output with dashes removed gives 64 uppercase hex characters for the 32-byte
    /// digest.
    /// </summary>
    void CatalogHash()
    {
        catalogCount=ObstacleManager.instance.allowedObstacleDescriptions.Length;
        string catalog="CyvoLio.Expanded/1.1.32-GateEvents-v2|"+string.Join("|",ObstacleManager.instance.allowedObstacleDescriptions.Select(d=>d?d.id.ToString():"null"));
        using var sha=SHA256.Create(); hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(catalog))).Replace("-","");
    }
    /// <summary>
    /// Returns early while still bound to the same listening manager. Otherwise it unregisters the
    /// old handler and clears peers, the handshake, the session, the closed epoch and all round
    /// state. It then binds only if the current manager is listening. A host creates a 32-digit hex
    /// session ("N" format); a client keeps a null session until welcome. Setting helloAt to 0
    /// makes the first hello immediate.
    /// </summary>
    void Bind()
    {
        NetworkManager m=NetworkManager.Singleton;
        if (m==network && m && m.IsListening) return;
        if (network && network.CustomMessagingManager!=null) network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
        network=null; peers.Clear(); acknowledged=false; session=null; lastClosedFlightEpoch=-1; Reset(); Rules.epoch=Rules.round=0;
        if (!m||!m.IsListening) return;
        network=m; session=Host?System.Guid.NewGuid().ToString("N"):null; WorkshopCompatibility.NewNetwork(); Settings.Reload();
        network.CustomMessagingManager.RegisterNamedMessageHandler(Channel, Receive); helloAt=0;
    }
    void Update()
    {
        // Bind runs every frame so a manager that starts or restarts mid-game is picked up;
        // EnsureCards runs first so the hash exists before any handshake.
        WorkshopRoundDiagnostics.Tick(this); EnsureCards(); Bind();
        if (!network || !GameManager.instance ||!GameManager.instance.networkVariables || hash==null) return;
        // A hello carries only the hash. It repeats every second until a welcome arrives, so a
        // denied client keeps retrying.
        if (!Host && !acknowledged && Time.unscaledTime>=helloAt) { helloAt=Time.unscaledTime+1f; Send(0,new WorkshopPacket{kind="hello",hash=hash}); }
        GameManager.GameState state=GameManager.instance.networkVariables.state.Value;
        if (Host)
        {
            // Round start: the previous round is flushed, the rules begin with the game's round
            // index, and the angle is 90, 180 or 270, since the integer Random.Range excludes 4. A
            // snapshot goes out before and after World.Begin, so clients get the new epoch and
            // active flag first and then the state World.Begin produced.
            if (state==GameManager.GameState.Starting&&!Rules.active)
            {World.FlushRound(); Rules.Begin(GameManager.instance.networkVariables.roundIndex.Value); Dispensers?.Begin(); Rules.vertigoAngle=90*UnityEngine.Random.Range(1,4); acked.Clear(); State(); World.Begin(); State();}
            // Leaving both STARTING and RACING while rules are active ends the round.
            if (Rules.active&&state!=GameManager.GameState.Starting&&state!=GameManager.GameState.Racing) End();
            if (Time.unscaledTime>=stateAt){stateAt=Time.unscaledTime+.5f;State();}
        }
        // About twelve times a second, each locally owned player reports its physics state. travel
        // carries the portal version, so the host drops frames taken before a teleport.
        if (Racing&&Rules.active&&Time.unscaledTime>=frameAt)
        {
            frameAt=Time.unscaledTime+.08f;
            foreach(PlayerData player in GameManager.Players.Where(x=>x&&x.IsOwner&&x.controller))
            {
                SphereCarController motor=player.controller;
                Request(new WorkshopPacket{kind="frame",player=player.playerIndex.Value,travel=Portals.Version(player.playerIndex.Value),
                    position=motor.sphereRigidbody.position,velocity=motor.sphereRigidbody.velocity,
                    rotation=motor.car.rotation,ground=motor.OnGround});
            }
        }
        // These ticks run every frame on host and clients, whether or not a race is running.
        Portals.Tick();
        Depots.Tick();
        Flippers.Tick(); World.Tick(); Dispensers?.Tick();
        Relocate.Tick();
        // One lobby-UI refresh, not one full scan per workshop object.
        WorkshopLobby.Refresh();
    }
    /// <summary>
    /// Only the local owner reports, and only during an active race; each report gets a fresh
    /// sequence id.
    /// </summary>
    internal void RecordDash(PlayerData player)
    {
        if (!player||!player.IsOwner||!Rules.active||!Racing) return;
        Request(new WorkshopPacket{kind="statdash",player=player.playerIndex.Value,id=++statisticsSequence});
    }
    /// <summary>
    /// lifeCount is clamped at 0, and objectId is ulong.MaxValue when no source obstacle is given.
    /// The host updates dispensers directly while a client updates its local copy, and both then
    /// send statdeath.
    /// </summary>
    internal void RecordDeath(PlayerData player,Obstacle source)
    {
        if (!player||!player.IsOwner||!Rules.active||!Racing) return;
        if (Host) Dispensers?.HostPlayerDied(player.playerIndex.Value,Mathf.Max(0,player.lifeCount.Value));
        else Dispensers?.PlayerDied(player.playerIndex.Value,Mathf.Max(0,player.lifeCount.Value));
        Rocket?.BudgetPlayerDied(player);
        Request(new WorkshopPacket{kind="statdeath",player=player.playerIndex.Value,id=++statisticsSequence,
            objectId=source?source.NetworkObjectId:ulong.MaxValue,number=Mathf.Max(0,player.lifeCount.Value),
            other=WorkshopKillCredit.CurrentToken});
    }
    internal void SelectedModifier(PlayerData player,int card)
    {
        // One card per driver per race.
        if(Host&&player&&(card is 7 or 15 or 16 or 17 or 18 or 19)&&acked.Add(player.playerIndex.Value))
        {
            Rules.QueueModifier(card,player.playerIndex.Value);
            Note(Names[card]+" queued for player="+player.playerIndex.Value);
            State();
        }
    }
    /// <summary>
    /// Stamps the session and epoch. The host passes its own request through the same validation as
    /// remote ones, using its local client id. A client sends to server id 0 only after welcome;
    /// before that the packet is dropped, and only a nuke request leaves a diagnostic.
    /// </summary>
    internal void Request(WorkshopPacket packet)
    {
        packet.session=session;packet.epoch=Rules.epoch;
        if (Host) RequestFrom(network.LocalClientId,packet); else if(acknowledged) Send(0,packet); else if(packet.kind=="nukeignite")
            CorePlugin.Instance.ContactDiagnostic("Nuke request waiting for Expanded compatibility handshake");
    }
    /// <summary>
    /// Applies locally first, then sends to every connected client except the host whose recorded
    /// hash matches.
    /// </summary>
    internal void Emit(WorkshopPacket packet)
    {
        if(!Host) return; packet.session=session;packet.epoch=Rules.epoch;Apply(packet);
        foreach(ulong id in network.ConnectedClientsIds)if(id!=network.LocalClientId&&peers.ContainsKey(id)&&peers[id]==hash)Send(id,packet);
    }
    /// <summary>
    /// Serialised JSON longer than 18000 characters is dropped without notice, matching the limit
    /// Receive enforces.
    /// </summary>
    internal void Send(ulong id, WorkshopPacket packet)
    {
        // NetworkManager.IsConnectedClient is false on both a listening host and an ordinary client.
        // Reject only a dead transport; do not suppress the required outbound hello handshake.
        if (!network || !network.IsListening) return;
        // Other kinds are stamped with the current session, which is how a welcome tells the
        // client the host's session; a hello keeps the null session a client holds before welcome.
        if(packet.kind!="hello")packet.session=session;
        string j=JsonUtility.ToJson(packet);
        if (j.Length > CoreWire.MaxCharacters) return;
        CoreWire.Send(network,Channel,id,j);
    }
    /// <summary>
    /// Buffers over 64 KiB and strings over 18000 characters are rejected. The host treats
    /// everything as a request, while clients accept packets only from server id 0. Parse errors
    /// are logged and the packet is dropped.
    /// </summary>
    void Receive(ulong sender,FastBufferReader reader)
    {
        try
        {
            if(reader.Length>CoreWire.MaxReceiveBytes)return;reader.ReadValueSafe(out string j,false);if(j==null||j.Length>CoreWire.MaxCharacters)return;
            WorkshopPacket p=JsonUtility.FromJson<WorkshopPacket>(j); if(p==null)return;
            if(Host) RequestFrom(sender,p); else if(sender==0) Apply(p);
        }catch(Exception e){Logger.LogWarning("Workshop packet rejected: "+e.Message);}
    }
    void RequestFrom(ulong sender,WorkshopPacket packet)
    {
        if(packet.kind=="hello")
        {
            // Only clients the manager lists as connected can complete the handshake.
            if(!network.ConnectedClients.ContainsKey(sender)) return;
            // A mismatched hash is answered with denied and leaves no peer entry, so that client
            // stays unacknowledged and cannot start the race through CanStart.
            if(packet.hash!=hash){Send(sender,new(){kind="denied",text="Race Workshop/card catalog differs from host; install the same mod set."});return;}
            // Welcome goes first so the client holds the session before the snapshot and catch-up
            // packets, which Apply would otherwise drop.
            peers[sender]=hash;Send(sender,new(){kind="welcome",hash=hash,values=Settings.Values()});Send(sender,Snapshot());
            World.Welcome(sender);World.SendHistory(sender);Relocate.Welcome(sender);Dispensers?.Welcome(sender);return;
        }
        // The host's own requests skip the peer check but still need the current session.
        if(packet.session!=session||(sender!=network.LocalClientId&&(!peers.ContainsKey(sender)||peers[sender]!=hash)))
        {
            if(packet.kind=="nukeignite")
                CorePlugin.Instance.ContactDiagnostic("Nuke request rejected: Expanded session or peer mismatch");
            return;
        }
        // Ownership is checked for every direct request and recovery packet.  Validating only token movement would let
        // a compromised client claim Nuke/statistics with another player's index and bypass the relay/ownership guard.
        PlayerData requestPlayer=Player(packet.player);
        if(!requestPlayer||requestPlayer.OwnerClientId!=sender)
        {
            if(packet.kind=="nukeignite")
                CorePlugin.Instance.ContactDiagnostic("Nuke request rejected: player ownership mismatch");
            return;
        }
        // Cancel and preview kinds are handled before the epoch and race checks, so they work
        // outside an active race.
        if(packet.kind=="depotcancel"){Depots.CancelRequest(requestPlayer,packet);return;}
        if(packet.kind=="portalcancel"){Portals.CancelRequest(requestPlayer,packet);return;}
        if(packet.kind=="relocatepreview"||packet.kind=="relocatecancel"){Relocate.Request(requestPlayer,packet);return;}
        // Final statistics may arrive after the host-side statistics window or after the next round has begun.
        if(packet.kind=="statdeath")
        {
            if(packet.epoch==Rules.epoch&&((Rules.active&&Racing)||World.AcceptingFinalStats)&&WorkshopRules.Finite(packet.number)&&
               packet.number>=0&&packet.number<=1000)
            {
                World.Death(Player(packet.player),packet.id,packet.objectId,(int)packet.number,packet.other);
                // Cargo, dispenser and rocket budget cleanup happen only while rules are active,
                // not in the late-statistics window.
                if(Rules.active)
                {
                    World.DropCargo(packet.player);
                    Dispensers?.HostPlayerDied(packet.player,(int)packet.number);
                    if(Rocket&&Rocket.BudgetArmed) Emit(new(){kind="budgetspent",player=packet.player});
                }
            }
            return;
        }
        // Every kind below requires the current epoch, active rules and a race in progress.
        if(packet.epoch!=Rules.epoch||!Rules.active||!Racing)return;
        if(packet.kind=="dispenserfire"){Dispensers?.Fire(requestPlayer);return;}
        if(packet.kind=="budgetdeath"){if(Rocket&&Rocket.BudgetArmed)Emit(new(){kind="budgetspent",player=packet.player});return;}
        if(packet.kind=="budgetignite"){if(Rocket&&Rocket.BudgetCanIgnite(requestPlayer))Emit(new(){kind="budgetfire",player=packet.player,number=Rocket.BudgetDuration});return;}
        if(packet.kind=="rocketignite"){if(Rocket&&Rocket.HostAccept(requestPlayer))Emit(new(){kind="rocketignite",player=packet.player});return;}
        if(packet.kind=="flightflap"&&Rules.CanFly(packet.player))
        {
            if(requestPlayer.isDead.Value||requestPlayer.finishedRace.Value)return;
            // Drops a flap that comes within 0.12 s of the last accepted one for that player.
            if(flightFlapCooldown.TryGetValue(packet.player,out float time)&&Time.unscaledTime-time<.12f)return;
            flightFlapCooldown[packet.player]=Time.unscaledTime; Emit(new(){kind="flightflap",player=packet.player});
        }
        if(packet.kind=="frame")
        {
            // A frame is rejected on a stale portal version, on non-finite or oversized vectors
            // (length of 1e6 or more), on a w outside ±2, or when the position is more than 15
            // units from where the host sees the car.
            if(packet.travel != Portals.Version(packet.player) || !Valid(packet.position) || !Valid(packet.velocity) || !Valid(new Vector3(packet.rotation.x,packet.rotation.y,packet.rotation.z)) || float.IsNaN(packet.rotation.w) || Mathf.Abs(packet.rotation.w)>2f ||
                !requestPlayer.controller || Vector3.Distance(packet.position,requestPlayer.controller.sphereRigidbody.position)>15f) return;
            Portals.ConfirmFrame(packet.player);
            // Velocity is clamped to 160, so (200,0,0) becomes (160,0,0), and the rotation is
            // normalised before relay.
            packet.velocity=Vector3.ClampMagnitude(packet.velocity,160); packet.rotation=Quaternion.Normalize(packet.rotation);
            Emit(new(){kind="car",player=packet.player,position=packet.position,velocity=packet.velocity,rotation=packet.rotation,ground=packet.ground});
        }
        if(packet.kind=="impact"&&packet.number>0&&WorkshopRules.Finite(packet.number)&&World.Get(packet.player) is {} impact)
        {
            // Accept both normal ownership credit and observed trap credit.  Every credited player must currently be near
            // the struck car, so a stale or forged identifier cannot award score without a real observed contact.
            PlayerData credited=packet.other>=0?Player(packet.other):null;
            // Contact needs the cars within their summed radii plus 3 units; two radii of 1 give a
            // 5-unit limit.
            bool carContact=credited&&credited!=requestPlayer&&credited.controller&&requestPlayer.controller&&
                Vector3.Distance(credited.controller.sphereRigidbody.position,requestPlayer.controller.sphereRigidbody.position)<
                credited.controller.SphereRadius+requestPlayer.controller.SphereRadius+3f;
            // Trap credit applies only without car contact, with a negative other index, a nonzero
            // object id and an obstacle that IsTrap accepts.
            bool observedTrap=!carContact&&packet.other<0&&packet.objectId!=0&&
                WorkshopCargoImpact.IsTrap(WorkshopRelocate.Obstacle(packet.objectId));
            if(carContact||observedTrap)
            {
                // The plausible impact bound is the struck car's speed plus 25, plus the other
                // car's speed on contact, capped at 320. Speeds of 40 and 30 give 95, so a claimed
                // 120 is ignored.
                float relative=impact.velocity.magnitude+25f;
                if(carContact)
                {
                    var other=World.Get(packet.other); if(other!=null)relative+=other.velocity.magnitude;
                }
                if(packet.number<=Mathf.Min(320f,relative))
                {
                    World.Impact(packet.player,packet.number);
                    if(carContact)World.DashImpact(requestPlayer,credited);
                }
            }
        }
        if(packet.kind=="statdash") World.Dash(requestPlayer,packet.id);
        if(packet.kind=="cargodeath") World.DropCargo(packet.player);
        if(packet.kind=="nukeignite") WorkshopNuke.RequestIgnition(this,requestPlayer,packet);
        if(packet.kind=="trafficviolation") TrafficViolation(requestPlayer,packet.objectId);
    }
    void TrafficViolation(PlayerData offender,ulong objectId)
    {
        if(!Host||!Racing||!Rules.active||!offender||offender.isDead.Value||offender.finishedRace.Value||
           !offender.controller)return;
        // Only a placed card-12 object whose network id matches counts.
        WorkshopObject stop=World.objects.FirstOrDefault(o=>o&&o.kind==12&&o.Placed&&o.obstacle.NetworkObjectId==objectId);
        if(!stop)return;
        // Elapsed divided by TrafficSeconds and truncated alternates the phases, and a penalty is
        // possible only in odd phases. At 3 seconds, Elapsed 4.5 gives 1 (penalty); 7 gives 2 (none).
        if((int)(World.Elapsed/Settings["TrafficSeconds"])%2!=1)return;
        // The offender must be within 9 units of the light's area.
        if(Vector3.Distance(offender.controller.sphereRigidbody.position,stop.Area.position)>9f)return;
        string key=Rules.epoch+":"+objectId+":"+offender.playerIndex.Value;
        if(trafficCooldown.TryGetValue(key,out float time)&&Time.unscaledTime-time<2.5f)return;
        trafficCooldown[key]=Time.unscaledTime;
        // Apply the same small penalty natively to every client.  The relay feedback is only a local display cue.
        GameManager game=GameManager.instance;
        var scores=((Utils.Networking.NetworkingUtils.NetworkSerializableArray<PlayerScore>)game.networkVariables.scores.Value).values.ToList();
        Action<PlayerData,int> apply=(target,points)=>
        {
            if(!target)return;
            // previousTotal is restored after UpdateTotal, so the added chunk changes only the
            // current total.
            var score=game.GetPlayerScore(target); int previous=score.previousTotal;
            score.AddChunk(new ScoreChunk{roundIndex=Rules.round,type=ScoreChunkType.CustomScore,rank=target.rank.Value,
                score=points,scoreDisplay=points,scoreForceDisplay=true}); score.UpdateTotal(); score.previousTotal=previous;
            // Rows match on owner client id plus local index; a player without a row is appended.
            int index=scores.FindIndex(s=>s.playerId==target.OwnerClientId&&s.localPlayerIndex==target.LocalIndex);
            if(index<0)scores.Add(score); else scores[index]=score;
        };
        // The offender loses 1 point; the light's owner gains 1 unless the owner is the offender
        // or cannot be found.
        apply(offender,-1);
        int owner=stop.obstacle.playerInfosIndex.Value;
        // Keep ownership/player credit independent of the object's current physics owner.
        if(owner!=offender.playerIndex.Value)apply(Player(owner),1);
        // Assigning a new GameScores replaces the whole networked value.
        game.networkVariables.scores.Value=new GameScores(scores.ToArray());
        Note("Stop Light penalty confirmed: offender="+offender.playerIndex.Value+" owner="+owner);
        Emit(new(){kind="trafficfeedback",player=offender.playerIndex.Value,other=owner});
    }
    /// <summary>
    /// Rejects NaN or infinite components and vectors of length 1e6 or more.
    /// </summary>
    internal static bool Valid(Vector3 v) => WorkshopRules.Finite(v.x)&&WorkshopRules.Finite(v.y)&&WorkshopRules.Finite(v.z)&&v.sqrMagnitude<1e12f;
    /// <summary>
    /// Full round state for late joiners and periodic sync; the helpers add their own fields to the
    /// same packet.
    /// </summary>
    WorkshopPacket Snapshot()
    {
        WorkshopPacket packet=new(){kind="state",session=session,epoch=Rules.epoch,round=Rules.round,active=Rules.active,
            roadworks=Rules.roadworks,vertigo=Rules.vertigo,baseRoadworks=Rules.baseRoadworks,baseVertigo=Rules.baseVertigo,vertigoAngle=Rules.vertigoAngle,values=Settings.Values(),acked=acked.ToArray(),flightAll=Rules.flightAll,flightPlayers=Rules.flightPlayers.ToArray(),
            rocketAll=Rules.rocketAll,rocketPlayers=Rules.rocketPlayers.ToArray(),number=World.Elapsed,text=World.Highlights,clip=""};
        Flippers.Snapshot(packet);Portals.Snapshot(packet);Depots.Snapshot(packet);
        return packet;
    }
    /// <summary>
    /// Host only: broadcast the snapshot, then sync cargo.
    /// </summary>
    internal void State() { if(Host) { Emit(Snapshot());World.SyncCargo(); } }
    void Apply(WorkshopPacket packet)
    {
        // Denied is only logged. Welcome stores the host session, marks the handshake done and
        // applies host settings.
        if(packet.kind=="denied"){Note(packet.text);return;} if(packet.kind=="welcome"){session=packet.session;acknowledged=true;Settings.Apply(packet.values);return;}
        // Clients drop every other packet before the handshake or from another session; the host
        // applies its own emits.
        if(!Host&&(!acknowledged||packet.session!=session))return;
        if(packet.kind=="state")
        {
            // Snapshots from an older epoch are ignored.
            if(packet.epoch<Rules.epoch)return;
            if(!Host&&packet.active&&packet.epoch<=lastClosedFlightEpoch)return;
            if(!Host&&!packet.active&&packet.epoch>lastClosedFlightEpoch)lastClosedFlightEpoch=packet.epoch;
            // Computed before Rules.active is overwritten, so it is true only when the client was
            // active and the host is not.
            bool raceEnded=!Host&&Rules.active&&!packet.active;
            if (!Host)
            {
                // Moving to a new epoch clears the local round.
                if(Rules.epoch!=packet.epoch)World.ClearRound();
                Rules.epoch=packet.epoch;Rules.round=packet.round;Rules.active=packet.active;
                Rules.roadworks=packet.roadworks;
                // Only 90 or 270 is kept; any other angle becomes 180.
                Rules.vertigo=packet.vertigo;Rules.baseRoadworks=packet.baseRoadworks;Rules.baseVertigo=packet.baseVertigo;Rules.vertigoAngle=packet.vertigoAngle is 90 or 270?packet.vertigoAngle:180;Rules.flightAll=packet.flightAll;
                Rules.flightPlayers.Clear();if(packet.flightPlayers!=null)foreach(int id in packet.flightPlayers)Rules.flightPlayers.Add(id);
                Rules.rocketAll=packet.rocketAll;Rules.rocketPlayers.Clear();if(packet.rocketPlayers!=null)foreach(int id in packet.rocketPlayers)Rules.rocketPlayers.Add(id);
                Settings.Apply(packet.values);World.Clock(packet.number);World.Highlights=packet.text??"";
            }
            if(raceEnded){Flight?.EndRaceVisuals("host ended round "+packet.epoch);Dispensers?.End();}
            acked.Clear();if(packet.acked!=null)foreach(int id in packet.acked)acked.Add(id);
            Flippers.Synchronize(packet);Portals.Synchronize(packet);Depots.Synchronize(packet);
        }
        else if(packet.kind=="historypart")World.ReceiveHistory(packet);
        else if(packet.kind.StartsWith("depot"))Depots.Event(packet);
        else if(packet.kind=="relocatedpose")World.RememberMove(packet.objectId,packet.position,packet.rotation,packet.scale);
        else if(packet.kind.StartsWith("relocate")) Relocate.Event(packet);
        else if(packet.kind.StartsWith("portal")&&packet.kind!="portalwarp")Portals.Event(packet);
        else if(packet.epoch==Rules.epoch)
        {
            if((packet.kind.StartsWith("dispenser")||packet.kind=="gatemods")&&(packet.kind=="dispensermods"||packet.kind=="gatemods")&&(!Rules.active||!Racing))return;
            // Dispenser and gate-modifier events go to the dispensers; the mods kinds are dropped
            // outside an active race.
            if(packet.kind.StartsWith("dispenser")||packet.kind=="gatemods"){Dispensers?.Event(packet);return;}
            if(packet.kind=="flightflap")Flight?.OnRemoteFlap(packet.player);
            else if(packet.kind=="budgetspent")Rocket?.BudgetMarkSpent(packet.player);
            else if(packet.kind=="budgetfire")Rocket?.BudgetIgnite(packet.player,packet.number);
            else if(packet.kind=="rocketignite")Rocket?.OnRemoteIgnition(packet.player);
            else if(packet.kind=="trafficfeedback")WorkshopTrafficFeedback.Show(packet.player,packet.other); else if(packet.kind=="portalwarp") Portals.Event(packet); else if(packet.kind.StartsWith("flipper")) Flippers.Event(packet); else if(packet.kind=="car")World.Frame(packet);
            else if(packet.kind=="nukeignite"||packet.kind=="nukeblast")WorkshopNuke.Receive(this,packet);else World.Event(packet);
        }
    }
    /// <summary>
    /// Clients always may start. The host waits until every connected client other than itself has
    /// a matching hash.
    /// </summary>
    internal bool CanStart()
    {
        if(!Host)return true; EnsureCards();
        bool ready=network.ConnectedClientsIds.All(i=>i==network.LocalClientId||(peers.ContainsKey(i)&&peers[i]==hash));
        if(!ready) Note("Waiting for every client's Workshop compatibility handshake."); return ready;
    }
    internal void End()
    {
        // Host only and only once per round, because Rules.End clears the active flag; the final
        // State tells clients the round closed.
        if(!Host||!Rules.active)return;
        World.End();
        Dispensers?.End();
        Rules.End();Flight?.EndRaceVisuals("host ended round "+Rules.epoch);State();
    }
    /// <summary>
    /// Called from Bind and OnDestroy; the null-conditional calls let it run even when a helper
    /// does not exist.
    /// </summary>
    internal void Reset()
    {
        Flight?.EndRaceVisuals("network/session reset");
        Dispensers?.Reset();
        flightFlapCooldown.Clear();
        Rocket?.Reset();
        Portals?.Reset();
        Depots?.Reset();
        Rules.Reset();acked.Clear();
        World?.MatchReset();
        Relocate?.Clear();
    }
    internal void Setting(int index,int delta)
    {
        // Host only: the value is stepped within its min and max, written to the config, saved,
        // and broadcast in the next snapshot.
        if(!Host)return; var o=Settings.options[index]; o.value=WorkshopSettingSteps.Change(o.key,o.value,delta,o.min,o.max); o.config.Value=o.value;Config.Save();State();
    }
    internal void Defaults()
    {
        // Host only: every option returns to its default, is saved, and is broadcast.
        if(!Host)return; foreach(var o in Settings.options){o.value=o.defaultValue;o.config.Value=o.value;}Config.Save();State();
    }
    internal void Score()
    {
        // Runs only on the host after a round has closed, with a nonzero epoch, and only when
        // CommitScore returns true.
        if(!Host||Rules.active||Rules.epoch==0||!Rules.CommitScore())return; GameManager g=GameManager.instance;
        var scores=((Utils.Networking.NetworkingUtils.NetworkSerializableArray<PlayerScore>)g.networkVariables.scores.Value).values.ToList();
        foreach(var pair in Rules.stats.ToArray())
        {
            PlayerData player=World.StatDriver(pair.Key); int bonus=World.ActualBonus(pair.Key);
            // Only positive bonuses for a resolvable driver are written, using the same chunk and
            // row rules as the stop-light penalty.
            if(bonus>0&&player)
            {
                var score=g.GetPlayerScore(player); int previous=score.previousTotal; score.AddChunk(new ScoreChunk
                {roundIndex=Rules.round,type=ScoreChunkType.CustomScore,rank=player.rank.Value,score=bonus,scoreDisplay=bonus,scoreForceDisplay=true});
                score.UpdateTotal(); score.previousTotal=previous;int slot=scores.FindIndex(s=>s.playerId==player.OwnerClientId&&s.localPlayerIndex==player.LocalIndex);
                if(slot<0)scores.Add(score);else scores[slot]=score;
            }
        }g.networkVariables.scores.Value=new GameScores(scores.ToArray());
    }
    void OnDestroy()
    {
        WorkshopCardArtwork.Clear();
        if(CorePlugin.Instance)CorePlugin.Instance.PlayerTeleported-=DriverTeleported;
        ExpandedModules.Stop();
        if(network&&network.CustomMessagingManager!=null)network.CustomMessagingManager.UnregisterNamedMessageHandler(Channel);
        if(harmony!=null)harmony.UnpatchSelf();
        // Created icon textures are destroyed, and Instance is cleared only if another plugin
        // instance has not replaced it.
        Reset();foreach(Texture2D icon in icons)if(icon)Destroy(icon);if(Instance==this)Instance=null;
    }

}
