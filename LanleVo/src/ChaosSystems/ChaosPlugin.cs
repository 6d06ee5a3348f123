/*
 * Registers eleven extra obstacle cards in the game's obstacle catalog and runs a
 * host-authoritative round of rule modifiers, roles and abilities, with all traffic carried over
 * one named network message as JSON packets. Update drives everything each frame: it ensures the
 * cards exist, rebinds to the network, repeats a client hello until the host welcomes it, starts
 * and ends rounds on host game-state changes, streams car frames, and ticks the helper objects.
 * Clients call Request; the host validates in HandleRequest and publishes results with Emit, which
 * applies them locally and forwards them to peers whose catalog hash matched. Per-player
 * dictionaries and Rules are shared state, cleared by Reset on every network rebind and at round
 * boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Player;
using CyvoLio.ExtendedCore;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.ChaosSystems
{
    /// <summary>
    /// Runs this component's Update after scripts with a lower execution order.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    public sealed class ChaosPlugin : CyvoLio.Expanded.ExpandedModule
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        internal static ChaosPlugin Instance;
        /// <summary>
        /// Message is the name under which Receive is registered as a named-message handler in
        /// BindNetwork.
        /// </summary>
        public const string Guid = "lanlevo.chaossystems", Message = Guid + ".v1";
        /// <summary>
        /// Incremented by every Reset.
        /// </summary>
        internal int UiSession;
        internal ConfigEntry<bool> ShowRoleStatus;
        internal ChaosSettings Settings;
        internal ChaosWorld World;
        internal ChaosPeas Peas;
        internal ChaosLinks Links;
        internal readonly StuntmanRules Stunts = new StuntmanRules();
        /// <summary>
        /// Running count of stunts this client has reported per player; the running total is sent
        /// as the stunt serial.
        /// </summary>
        readonly Dictionary<int, int> localStuntTotals = new Dictionary<int, int>();
        /// <summary>
        /// Players whose horn is currently held, so an ability fires once per press rather than
        /// every frame.
        /// </summary>
        readonly HashSet<int> hornHeld = new HashSet<int>();
        NetworkManager network; Harmony harmony; internal readonly ChaosRules Rules = new ChaosRules();
        /// <summary>
        /// Index into Cards of the card that grants the horn-triggered momentum steal.
        /// </summary>
        const int MomentumTheftCard = 3;
        /// <summary>
        /// session is a host-generated id that clients copy from the welcome packet; catalog is the
        /// hex SHA-256 of the visible obstacle catalog; ready becomes true on a client once
        /// welcomed; helloAt, frameAt and snapshotAt are unscaled-time throttles; serial numbers
        /// this client's ability requests.
        /// </summary>
        string session, catalog; bool ready; int catalogSize; float helloAt, frameAt, snapshotAt; int serial;
        /// <summary>
        /// True only while the network manager is both listening and acting as server.
        /// </summary>
        internal bool IsHost => network && network.IsListening && network.IsServer;
        internal bool Racing => CoreGame.IsState(Game.GameManager.GameState.Racing);
        /// <summary>
        /// Returns null when there is no game manager or no player with that index.
        /// </summary>
        internal static PlayerData Find(int id)
        {
            if (!Game.GameManager.instance) return null;
            return Game.GameManager.Players
                .FirstOrDefault(p => p && p.playerIndex.Value == id);
        }
        /// <summary>
        /// Unscaled time, so ability cooldowns are unaffected by time-scale changes.
        /// </summary>
        internal static double Now => Time.unscaledTimeAsDouble;
        /// <summary>
        /// Settings are reloaded before World, Peas and Links are constructed, and patches are
        /// applied last, once those objects exist.
        /// </summary>
        private void Awake()
        {
            Initialize(Guid); Instance=this;
            ShowRoleStatus=Config.Bind("Display","ShowRoleStatus",false,"Show optional role status at top left. F9 toggles; the pre-race countdown role announcement always appears.");
            Settings = new ChaosSettings(Config); Settings.Reload(); World=new ChaosWorld(this);
            Peas = new ChaosPeas(this);
            Links = new ChaosLinks(this);gameObject.AddComponent<ChaosTofuHud>();
            harmony=new Harmony(Guid); CyvoLio.Expanded.ExpandedPatches.Apply(harmony,typeof(ChaosPlugin));
            Logger.LogInfo("Chaos Pack 0.3.0 (The Nuh-Uh) loaded; all clients require the same pack.");
        }
        internal void Note(string text){Logger.LogInfo(text);}
        /// <summary>
        /// Called every Update and from CanStart. Once card 0 is in the catalog it only rehashes
        /// when the catalog length changes. Otherwise it builds or reuses all cards, then appends
        /// the ones missing from the catalog.
        /// </summary>
        internal void EnsureCards()
        {
            var m=Obstacles.ObstacleManager.instance;
            if(!m||m.allowedObstacleDescriptions==null||m.allowedObstacleDescriptions.Length==0)return;
            // Fast path: cards are already registered, so at most the catalog hash is recomputed.
            if(Cards[0]&&m.allowedObstacleDescriptions.Contains(Cards[0])){if(catalogSize!=m.allowedObstacleDescriptions.Length)RefreshCatalog();return;}
            var donut=Catalog("bed8133d-50d9-43f9-a313-d5331e2727a6");
            var coin=m.allowedObstacleDescriptions.FirstOrDefault(x=>x&&x.type==Obstacles.ObstacleType.CoinPickup&&x.prefab);
            // Without both templates nothing is built, and the next Update tries again.
            if(!donut||!coin)return;
            for(int i=0;i<Cards.Length;i++)
            {
                // A description already carrying the canonical id is reused instead of cloned, so
                // the same card is never added twice.
                var canonical=CardId(i);
                var reused=m.allowedObstacleDescriptions.FirstOrDefault(x=>x&&x.id==canonical);
                if(reused) Cards[i]=reused;
                else
                {
                    // Cards 0 and 1 are cloned from the template held in donut; indices 2 to 10
                    // are cloned from the coin pickup template.
                    var template=i<2?donut:coin;var o=UnityEngine.Object.Instantiate(template);
                    o.name=Titles[i];o.id=(Utils.SerializableGuid)canonical;
                    // Each card gets its own LocalizedString objects, so the Text entries below
                    // are keyed by this card's strings rather than the template's.
                    o.displayName=Copy(template.displayName);o.description=Copy(template.description);
                    Text[o.displayName]=Titles[i];Text[o.description]=Details[i];
                    o.maxQuantity=-1;o.allowedAffixes=new Obstacles.ObstacleAffixes.ObstacleAffixDescription[0];
                    o.generationContexts=new Obstacles.ObstacleGenerationContexts.ObstacleDescriptionGenerationContext[0];
                    // Cards 6, 7 and 8 are Legendary; every other card is Rare.
                    o.rarity=i==8||i==6||i==7?Obstacles.ObstacleDescription.ObstacleRarity.Legendary:Obstacles.ObstacleDescription.ObstacleRarity.Rare;
                    o.thumbnail=ChaosArtwork.Load(i,Info.Location,()=>ChaosIcons.Create(i),message=>Logger.LogWarning(message));icons.Add(o.thumbnail);
                    Cards[i]=o;
                }
            }
            // Only cards not yet present are appended, and the hash is then recomputed over the
            // enlarged catalog.
            m.allowedObstacleDescriptions=m.allowedObstacleDescriptions.Concat(Cards.Where(x=>x&&!m.allowedObstacleDescriptions.Contains(x))).ToArray();RefreshCatalog();
            Note("Registered eleven Chaos Pack cards.");
        }
        /// <summary>
        /// Hashes a fixed prefix followed by every visible id in order, with nulls written as
        /// "null". Two peers therefore match only when they have the same ids in the same order.
        /// catalogSize records the length for the fast path in EnsureCards.
        /// </summary>
        void RefreshCatalog()
        {
            var visible=Obstacles.ObstacleManager.instance.allowedObstacleDescriptions;catalogSize=visible.Length;
            var raw="ChaosPack/0.3.0-NuhUh|"+string.Join("|",visible.Select(x=>x?x.id.ToString():"null").ToArray());
            using(var dig=System.Security.Cryptography.SHA256.Create())catalog=BitConverter.ToString(dig.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw))).Replace("-","");
        }
        /// <summary>
        /// A null input yields an empty LocalizedString instead of throwing.
        /// </summary>
        static UnityEngine.Localization.LocalizedString Copy(UnityEngine.Localization.LocalizedString value)
        {
            var copy=new UnityEngine.Localization.LocalizedString();
            if(value!=null){copy.TableReference=value.TableReference;copy.TableEntryReference=value.TableEntryReference;}
            return copy;
        }
        /// <summary>
        /// Rebuilt on every read, so the pea card text follows the current values of the three pea
        /// settings.
        /// </summary>
        internal string PeaDescription => ExplosivePeaRules.Description(
            Settings["PeaDeathOnImpact"]==1,Settings["PeaMatch"]==1,Settings["PeaAOE"]==1);
        /// <summary>
        /// The pea card's description is generated live; other cards come from Text. It returns
        /// false for strings this class does not own, letting the caller fall back to normal
        /// localization.
        /// </summary>
        internal bool CustomText(UnityEngine.Localization.LocalizedString value,out string result)
        {
            result=null;if(value==null)return false;
            if(Cards[9]&&Cards[9].description==value){result=PeaDescription;return true;}
            return Text.TryGetValue(value,out result);
        }
        /// <summary>
        /// Appends 800+i to a fixed prefix; for example, i=3 yields the prefix followed by 803, and
        /// i=10 the prefix followed by 810.
        /// </summary>
        internal static string CardId(int i)=>"a26dc2d4-6c49-43b2-bbd9-0d0e90000"+(800+i);
        /// <summary>
        /// Linear search over the eleven canonical ids; returns -1 for any obstacle that is not one
        /// of these cards.
        /// </summary>
        internal int CardIndex(string id)
        {
            for(int i=0;i<Cards.Length;i++)if(id==CardId(i))return i;
            return-1;
        }
        /// <summary>
        /// Searches allowed and then hidden descriptions; returns null when there is no obstacle
        /// manager or no match.
        /// </summary>
        internal Obstacles.ObstacleDescription Catalog(string id)
        {
            var m=Obstacles.ObstacleManager.instance;
            return m?m.allowedObstacleDescriptions.Concat(m.hiddenObstacleDescriptions??
                new Obstacles.ObstacleDescription[0]).FirstOrDefault(x=>x&&x.id==id):null;
        }

        /// <summary>
        /// Rebinds when the singleton changes or the current manager stops listening. It
        /// unregisters the old handler and clears peers, session, readiness and all round state
        /// through Reset. A host mints a fresh session id, while a client waits for one from the
        /// welcome packet. Setting helloAt to 0 makes the next Update send a hello immediately.
        /// </summary>
        private void BindNetwork()
        {
            var listening=NetworkManager.Singleton;bool changed=listening!=network;
            if(!changed && network && !network.IsListening)changed=true;
            if(changed)
            {
                if(network&&network.CustomMessagingManager!=null)network.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
                network=null;peers.Clear();session=null;ready=false;Reset();
                if(listening&&listening.IsListening)
                {
                    network=listening;session=IsHost?System.Guid.NewGuid().ToString("N"):null;Settings.Reload();
                    network.CustomMessagingManager.RegisterNamedMessageHandler(Message,Receive);helloAt=0;
                }
            }
        }
        /// <summary>
        /// The order matters: cards and the catalog hash must exist before the handshake, and the
        /// host starts or ends rounds before frames are sent and helpers tick.
        /// </summary>
        private void Update()
        {
            // F9 flips the role-status display and saves the config immediately.
            if(UnityEngine.InputSystem.Keyboard.current!=null&&UnityEngine.InputSystem.Keyboard.current.f9Key.wasPressedThisFrame){ShowRoleStatus.Value=!ShowRoleStatus.Value;Config.Save();}
            EnsureCards();BindNetwork();
            // No network work happens until a game manager with network variables and a catalog
            // hash exist.
            if(!network||!Game.GameManager.instance||!Game.GameManager.instance.networkVariables||catalog==null)return;
            // An unwelcomed client repeats its hello every 2 seconds until a welcome sets ready.
            if(!IsHost&&!ready&&Time.unscaledTime>helloAt){helloAt=Time.unscaledTime+2;Send(0,new ChaosPacket{kind="hello",catalog=catalog});}
            var gs=Game.GameManager.instance.networkVariables.state.Value;
            if(IsHost)
            {
                // A round starts the first time the host sees obstacle selection without an active
                // round. Per-round state is cleared, Rules.Begin receives the player ids, the
                // shuffle flag, a random seed and the pea and tether modes, and a snapshot is then
                // broadcast.
                if(gs==Game.GameManager.GameState.SelectObstacle&&!Rules.RoundActive)
                {
                    World.ClearRound(true);
                    Stunts.Clear();
                    localStuntTotals.Clear();
                    Rules.Begin(Game.GameManager.Players.Where(p=>p).Select(p=>p.playerIndex.Value).ToArray(),Settings["ShuffleRoles"]==1,UnityEngine.Random.Range(0,int.MaxValue),
                        Settings["PeaMatch"]==1,Settings["TetherGroupMode"]==1);
                    hornHeld.Clear();
                    Links.Begin();
                    charges.Clear();cooldown.Clear();cardCharges.Clear();cardCooldown.Clear();RefreshProtectedCars();Snapshot();
                }
                // Any state other than selection, placement, countdown or race ends the round, for
                // example a return to the lobby.
                if(Rules.RoundActive&&gs!=Game.GameManager.GameState.SelectObstacle&&gs!=Game.GameManager.GameState.PlaceObstacles&&gs!=Game.GameManager.GameState.Starting&&gs!=Game.GameManager.GameState.Racing)EndRound();
                // Every 0.5 s during a round the host rebroadcasts full state, so clients that
                // missed a packet converge.
                if(Rules.RoundActive&&Time.unscaledTime>=snapshotAt){snapshotAt=Time.unscaledTime+.5f;Snapshot();}
            }
            CompleteModifierPlacements();
            // About every 0.075 s in a race, each locally owned car sends its position, velocity,
            // rotation, radius and whether its local dash window is still open.
            if(Rules.RoundActive&&Racing&&Time.unscaledTime>=frameAt)
            {
                frameAt=Time.unscaledTime+.075f;
                foreach(var p in Game.GameManager.Players.Where(p=>p&&p.IsOwner&&p.controller))
                {
                    var c=p.controller;
                    var f=new ChaosPacket{kind="frame",player=p.playerIndex.Value,position=c.sphereRigidbody.position,
                        velocity=c.sphereRigidbody.velocity,rotation=c.car.rotation,radius=c.SphereRadius,
                        dash=dashUntil.ContainsKey(p.playerIndex.Value)&&dashUntil[p.playerIndex.Value]>Time.unscaledTime};
                    // Stuntman cars get their tracker attached here, so stunt detection exists
                    // only for local Stuntman players.
                    Request(f);if(Rules.HasRole(p.playerIndex.Value,Role.Stuntman))StuntmanTracker.Ensure(c);
                }
            }
            // Helpers tick every frame on host and clients alike, even outside rounds.
            Links.Tick();Peas.Tick();World.Tick();ChaosLobby.Refresh();
        }
        /// <summary>
        /// Copies the networked selection queue into an array and lets ChaosRules map the player's
        /// draft slot to a catalog index; returns -1 without a selection or managers.
        /// </summary>
        int SelectedCatalogIndex(PlayerData player)
        {
            if(!player||!player.selectedObstacle.Value||!Game.GameManager.instance||
               !Obstacles.ObstacleManager.instance)return-1;
            var queue=Game.GameManager.instance.networkVariables.obstaclesToSelectIndices;
            var sequence=new int[queue.Count];for(int i=0;i<sequence.Length;i++)sequence[i]=queue[i];
            return ChaosRules.DraftCatalogIndex(player.selectedObstacleIndex.Value,sequence,
                Obstacles.ObstacleManager.instance.allowedObstacleDescriptions.Length);
        }
        /// <summary>
        /// During placement, a player holding a modifier card (index 2 to 10) is marked as placed
        /// without placing anything. The host also queues the card once per player.
        /// </summary>
        void CompleteModifierPlacements()
        {
            if(!CoreGame.IsState(Game.GameManager.GameState.PlaceObstacles)||
               !Obstacles.ObstacleManager.instance)return;
            var catalog=Obstacles.ObstacleManager.instance.allowedObstacleDescriptions;
            foreach(var p in Game.GameManager.Players)
            {
                if(!p||!p.selectedObstacle.Value)continue;
                int index=SelectedCatalogIndex(p);
                // Skips players whose selection cannot be resolved or whose catalog entry has been
                // destroyed.
                if(index<0||!catalog[index])continue;
                int card=CardIndex((string)catalog[index].id);
                // Cards 0 and 1 are placed as real obstacles; only indices 2 to 10 are modifiers
                // completed here without placement.
                if(card<2||card>=Cards.Length)continue;
                // Grant ignores repeats through selectors, so calling it every frame queues the
                // card only once.
                if(IsHost&&!selectors.Contains(p.playerIndex.Value))Grant(p.playerIndex.Value,card);
                // placedObstacle is set only when ChaosRules.CompleteModifier agrees and it is not
                // already set, so each completion is logged once.
                if(!p.placedObstacle.Value&&ChaosRules.CompleteModifier(card,p.IsOwner,p.selectedObstacle.Value,true))
                {
                    p.placedObstacle.Value=true;
                    Note("Completed local Chaos Pack modifier placement: player="+p.playerIndex.Value+
                         " card="+Titles[card]);
                }
            }
        }
        /// <summary>
        /// Cards 0 and 1 are ignored here. The host grants directly, the owning client asks the
        /// host, and any other client does nothing.
        /// </summary>
        internal void Selected(PlayerData player,int card)
        {
            if(!player||card<2||card>=Cards.Length)return;
            if(IsHost)Grant(player.playerIndex.Value,card);
            else if(player.IsOwner)Request(new ChaosPacket{kind="select",player=player.playerIndex.Value,card=card});
        }
        /// <summary>
        /// selectors.Add fails for a player already recorded, so each player queues at most one
        /// card until selectors is cleared.
        /// </summary>
        void Grant(int id,int card) { if(selectors.Add(id)){Rules.Queue(id,card);Note(Titles[card]+" selected by player "+id);Snapshot();} }
        /// <summary>
        /// Stamps the current epoch and session. The host handles its own request as coming from
        /// its local client id; a client sends to the server only after being welcomed, and drops
        /// the request otherwise.
        /// </summary>
        internal void Request(ChaosPacket p)
        {
            p.epoch=Rules.Epoch;
            p.session=session;
            if(IsHost)HandleRequest(network.LocalClientId,p);
            else if(ready)Send(0,p);
        }
        /// <summary>
        /// Host only. The packet is applied locally first, then sent to each other connected client
        /// whose handshake catalog equals the host's.
        /// </summary>
        internal void Emit(ChaosPacket p)
        {
            if(!IsHost)return;
            p.epoch=Rules.Epoch;p.session=session;Apply(p);
            foreach(ulong id in network.ConnectedClientsIds)if(id!=network.LocalClientId&&peers.ContainsKey(id)&&peers[id]==catalog)Send(id,p);
        }
        /// <summary>
        /// A hello keeps its own session field; every other packet is stamped with the current
        /// session. JSON longer than the wire limit is dropped without notice.
        /// </summary>
        void Send(ulong id,ChaosPacket p)
        {
            if(!network||!network.IsListening)return;if(p.kind!="hello")p.session=session;
            string text=JsonUtility.ToJson(p);if(text.Length>CyvoLio.ExtendedCore.CoreWire.MaxCharacters)return;
            CyvoLio.ExtendedCore.CoreWire.Send(network,Message,id,text);
        }
        /// <summary>
        /// Rejects oversized buffers and strings before parsing. The host treats every packet as a
        /// request, while a client accepts packets only from sender 0, the server. Parse failures
        /// are logged as warnings.
        /// </summary>
        void Receive(ulong sender,FastBufferReader reader)
        {
            try
            {
                if(reader.Length>CyvoLio.ExtendedCore.CoreWire.MaxReceiveBytes)return;
                reader.ReadValueSafe(out string text);if(text==null||text.Length>CyvoLio.ExtendedCore.CoreWire.MaxCharacters)return;
                var p=JsonUtility.FromJson<ChaosPacket>(text);if(p==null)return;
                if(IsHost)HandleRequest(sender,p);else if(sender==0)Apply(p);
            }
            catch(Exception e){Logger.LogWarning("Rejected chaos packet: "+e.Message);}
        }
        /// <summary>
        /// Validates a client request and turns it into host actions or broadcasts. Hellos are
        /// handled first because they arrive before the sender has a session or peer entry.
        /// </summary>
        void HandleRequest(ulong sender,ChaosPacket p)
        {
            if(p.kind=="hello")
            {
                if(!network.ConnectedClients.ContainsKey(sender))return;
                // A catalog mismatch is answered with a denial and the client is never recorded as
                // a peer, which also keeps CanStart false.
                if(p.catalog!=catalog){Send(sender,new ChaosPacket{kind="denied",note="Chaos Pack versions/card catalogs differ. Install the same mod set on every player."});return;}
                peers[sender]=catalog;
                // The welcome carries the current settings; it is followed by a full snapshot and
                // World's join data for the newcomer.
                Send(sender,new ChaosPacket{kind="welcome",catalog=catalog,values=Settings.Values()});
                Send(sender,MakeSnapshot());
                World.Join(sender,Send);
                return;
            }
            // Other requests need the current session and, from remote clients, a completed
            // handshake with a matching catalog.
            if(p.session!=session||(sender!=network.LocalClientId&&(!peers.ContainsKey(sender)||peers[sender]!=catalog)))return;
            var requester=Find(p.player);
            // The named player must be owned by the sending client, so a client can act only for
            // its own cars.
            if(!requester||requester.OwnerClientId!=sender)return;
            if(p.kind=="select")
            {
                // Selection is honored only during placement, and only when the card matches what
                // the player actually selected in the draft.
                if(!CoreGame.IsState(Game.GameManager.GameState.PlaceObstacles)||p.card<2||p.card>=Cards.Length)return;
                int active=SelectedCatalogIndex(requester);
                var catalog=Obstacles.ObstacleManager.instance.allowedObstacleDescriptions;
                if(requester.selectedObstacle.Value&&active>=0&&active<catalog.Length&&
                   CardIndex((string)catalog[active].id)==p.card)Grant(p.player,p.card);
                return;
            }
            // The remaining kinds require the current epoch, an active round and a race in
            // progress.
            if(p.epoch!=Rules.Epoch||!Rules.RoundActive||!Racing)return;
            if(p.kind=="linkdeath"||p.kind=="linkready"||p.kind=="linkfail")
            { Links.Request(requester,p); return; }
            if(p.kind=="peatouch"){Peas.Request(requester,p.objectId);return;}
            if(p.kind=="frame")
            {
                // Frames must hold finite vectors and a radius between 0.1 and 10 before reaching
                // World.
                if(!Finite(p.position)||!Finite(p.velocity)||!Finite(p.rotation)||
                   p.radius<.1f||p.radius>10f)return;
                World.Frame(p);
                return;
            }
            // Shield requests are handled before the death check below, so a shield consumed on a
            // fatal hit is still resolved.
            if(p.kind=="shield"){if(Rules.HasRole(p.player,Role.Medic))HostShield(p.player);return;}
            if(requester.isDead.Value||requester.finishedRace.Value)return;
            if(p.kind=="stunt")
            {
                if(!Rules.HasRole(p.player,Role.Stuntman))return;
                // A reward is emitted only when Stunts.Grant reports new progress for this serial;
                // it carries the multiplier and duration settings.
                if(Stunts.Grant(p.player,p.serial)>0)Emit(new ChaosPacket{kind="stuntreward",player=p.player,
                    serial=p.serial,other=Settings["StuntmanMultiplier"],amount=Settings["StuntmanDuration"]});
                return;
            }
            if(p.kind=="ability")
            {
                // Ability serials must increase for each player; a repeated or older serial is
                // dropped.
                if(requests.TryGetValue(p.player,out int oldSerial)&&p.serial<=oldSerial)return;
                requests[p.player]=p.serial;
                // Card 1 is the role ability, used by Camouflagers to hide and by Thieves to
                // steal; card 0 steals only for holders of the momentum theft card.
                bool camo=p.card==1&&Rules.HasRole(p.player,Role.Camouflager);
                bool stolen=p.card==0&&Rules.Has(p.player,MomentumTheftCard)||
                    (p.card==1&&Rules.HasRole(p.player,Role.Thief));
                if(!camo&&!stolen)return;
                if(stolen&&!World.CanSteal(p.player))return;
                // Card and role abilities keep separate cooldown and charge budgets under the
                // groups "card" and "role".
                string group=p.card==0?"card":"role";
                int cooldownSeconds=Settings[p.card==0?"MomentumCooldown":"AbilityCooldown"];
                int chargeLimit=Settings[p.card==0?"MomentumCharges":"AbilityCharges"];
                if(!Rules.Ability(p.player,group,Now,cooldownSeconds,chargeLimit))return;
                if(camo)Emit(new ChaosPacket{kind="camo",player=p.player,amount=Settings["CamoDuration"]});
                else World.Steal(p.player);
                // The value read from the host's own charge map, plus one, is broadcast with the
                // cooldown, and clients store both in their charge and cooldown maps.
                int remaining=0;(p.card==0?cardCharges:charges).TryGetValue(p.player,out remaining);
                Emit(new ChaosPacket{kind="abilityused",player=p.player,card=p.card,other=remaining+1,
                    amount=cooldownSeconds});
            }
        }
        /// <summary>
        /// Rejects NaN and infinity in any component and any vector whose squared length reaches
        /// 1e12, that is a length of 1e6 or more.
        /// </summary>
        internal static bool Finite(Vector3 v)=>!float.IsNaN(v.x)&&!float.IsInfinity(v.x)&&!float.IsNaN(v.y)&&!float.IsInfinity(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.z)&&v.sqrMagnitude<1e12f;
        /// <summary>
        /// Checks x, y and z through the vector test and requires w to be finite with magnitude at
        /// most 2.
        /// </summary>
        static bool Finite(Quaternion q)=>Finite(new Vector3(q.x,q.y,q.z))&&!float.IsNaN(q.w)&&!float.IsInfinity(q.w)&&Mathf.Abs(q.w)<=2;
        /// <summary>
        /// Builds arrays that run parallel to players. Missing entries default to role -1, team -1,
        /// grant 0, energy 100 and no shield.
        /// </summary>
        ChaosPacket MakeSnapshot()
        {
            Peas.Synchronize(Rules.Epoch,null);
            int[] ids=Game.GameManager.Players.Where(p=>p).Select(p=>p.playerIndex.Value).ToArray();
            return new ChaosPacket{kind="state",epoch=Rules.Epoch,session=session,values=Settings.Values(),
                active=Rules.RoundActive,rolesOn=Rules.RolesEnabled,teamsOn=Rules.TeamsEnabled,
                sabotage=Rules.SabotageEnabled,magnetic=Rules.Magnetic,explosivePeas=Rules.ExplosivePeas,linkAll=Rules.LinkAll,tofu=Rules.TofuEnabled,
                peasSpent=Peas.Spent(),gatesSpent=World.SpentGates(),potatoTriggered=Rules.PotatoTriggered,players=ids,roles=ids.Select(i=>Rules.roles.ContainsKey(i)?(int)Rules.roles[i]:-1).ToArray(),
                teams=ids.Select(i=>Rules.teams.ContainsKey(i)?Rules.teams[i]:-1).ToArray(),
                grants=ids.Select(i=>Rules.grants.ContainsKey(i)?Rules.grants[i]:0).ToArray(),
                energy=ids.Select(i=>Rules.energy.ContainsKey(i)?Rules.energy[i]:100).ToArray(),shields=ids.Select(i=>Rules.shields.ContainsKey(i)&&Rules.shields[i]).ToArray(),selected=selectors.ToArray(),pausedLinks=Rules.pausedLinks.ToArray(),immune=Rules.ImmunePlayers()};
        }
        /// <summary>
        /// Does nothing on clients.
        /// </summary>
        internal void Snapshot(){if(IsHost)Emit(MakeSnapshot());}
        /// <summary>
        /// Applies host packets on clients, and on the host through Emit. Denial and welcome are
        /// handled before the session check because the client has no session until the welcome
        /// arrives.
        /// </summary>
        void Apply(ChaosPacket p)
        {
            if(p.kind=="denied"){Logger.LogError(p.note);return;}
            if(p.kind=="welcome"){
                session=p.session;ready=true;Settings.Apply(p.values);return;
            }
            // Clients ignore everything before the welcome and any packet from another session.
            if(!IsHost&&(!ready||p.session!=session))return;
            if(p.kind=="state")
            {
                // Snapshots from an older epoch are discarded.
                if(p.epoch<Rules.Epoch)return;
                if(!IsHost)
                {
                    // A new epoch, or a round the host has ended, wipes the client's local round
                    // state before the new values are copied in.
                    if(Rules.Epoch!=p.epoch||(Rules.RoundActive&&!p.active)){Links.Clear();World.ClearRound(true);Stunts.Clear();localStuntTotals.Clear();charges.Clear();cooldown.Clear();cardCharges.Clear();cardCooldown.Clear();}
                    Rules.Epoch=p.epoch;Rules.RoundActive=p.active;Rules.RolesEnabled=p.rolesOn;
                    Rules.TeamsEnabled=p.teamsOn;Rules.LinkAll=p.linkAll;Rules.TofuEnabled=p.tofu;Rules.SabotageEnabled=p.sabotage;Rules.Magnetic=p.magnetic;
                    Rules.ExplosivePeas=p.explosivePeas;Peas.Synchronize(p.epoch,p.peasSpent);
                    World.SynchronizeGates(p.gatesSpent);
                    Rules.PotatoTriggered=p.potatoTriggered;Settings.Apply(p.values);
                    Rules.pausedLinks.Clear();if(p.pausedLinks!=null)foreach(int id in p.pausedLinks)Rules.pausedLinks.Add(id);
                    Rules.roles.Clear();Rules.teams.Clear();Rules.grants.Clear();Rules.energy.Clear();Rules.shields.Clear();
                    Rules.SynchronizeImmunity(p.active?p.immune:null);
                    // If any array length differs from players, the maps stay empty until the next
                    // valid snapshot.
                    if(p.players==null||p.roles==null||p.teams==null||p.grants==null||p.energy==null||p.shields==null||
                        new[]{p.roles.Length,p.teams.Length,p.grants.Length,p.energy.Length,p.shields.Length}.Any(n=>n!=p.players.Length))return;
                    for(int i=0;i<p.players.Length;i++)
                    {
                        // Role numbers outside the enum are skipped, and a negative team means no
                        // team.
                        int id=p.players[i];if(Enum.IsDefined(typeof(Role),p.roles[i]))Rules.roles[id]=(Role)p.roles[i];
                        if(p.teams[i]>=0)Rules.teams[id]=p.teams[i];Rules.grants[id]=p.grants[i];Rules.energy[id]=p.energy[i];Rules.shields[id]=p.shields[i];
                    }
                }
                // Runs on the host too: protected cars are refreshed and selectors is replaced by
                // the snapshot's list.
                RefreshProtectedCars();
                selectors.Clear();if(p.selected!=null)foreach(int id in p.selected)selectors.Add(id);
                return;
            }
            // Event packets need the current epoch and an active round.
            if(p.epoch!=Rules.Epoch||!Rules.RoundActive)return;
            if(p.kind=="linkreset"||p.kind=="linkresume"||p.kind=="linkbreak")
            { Links.Event(p); return; }
            PlayerData player=Find(p.player);
            // The pull is applied only by the owner of a live, non-immune car that Links allows to
            // be pulled and that is not mid-reset.
            if(p.kind=="tetherforce")
            {
                if(!CyvoLio.Expanded.ModifierImmunity.IsSuppressed(p.player)&&Links.CanPull(p.player,p.other)&&player&&player.IsOwner&&player.controller&&
                   !player.isDead.Value&&!ChaosLinks.Resetting(player))player.controller.sphereRigidbody.AddForce(p.velocity,ForceMode.VelocityChange);
                return;
            }
            if(p.kind=="stuntreward")
            {
                if(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(p.player))return;
                // Rewards with duration outside 1 to 15 or a multiplier outside 2 to 8 are
                // ignored; Stunts.Apply caps repeats by serial.
                if(!player||!player.controller||!Rules.HasRole(p.player,Role.Stuntman)||p.amount<1||p.amount>15||p.other<2||p.other>8)return;
                int capped=Stunts.Apply(p.player,p.serial);if(capped>0)StuntmanTracker.Ensure(player.controller).Reward(p,capped);return;
            }
            if(p.kind=="force")
            {
                if(!CyvoLio.Expanded.ModifierImmunity.IsSuppressed(p.player)&&player&&player.IsOwner&&player.controller&&
                   !player.isDead.Value)player.controller.sphereRigidbody.AddForce(p.velocity,ForceMode.VelocityChange);return;
            }
            // Only the owning client runs the death, inside the kill-credit scope tied to the
            // token.
            if(p.kind=="kill")
            {
                if(player&&player.IsOwner&&!player.isDead.Value&&!player.finishedRace.Value)
                {World.ReleaseCosmetic(p.player);LanleVo.RaceWorkshop.WorkshopKillCredit.Run(p.statToken,()=>player.playerNetworking.Die(null));}
                return;
            }
            // The shield drops and a grace window opens; amount is MedicGrace/10, so a setting of
            // 15 gives 1.5 s.
            if(p.kind=="shieldbreak")
            {
                if(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(p.player))return;
                Rules.shields[p.player]=false;grace[p.player]=Time.unscaledTime+p.amount;
                World.Explosion(p.player);return;
            }
            if(p.kind=="camo")
            {
                if(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(p.player)) return;
                invisible[p.player]=Time.unscaledTime+p.amount;return;
            }
            // Stores the reported charges and converts the cooldown in seconds into an unscaled
            // end time.
            if(p.kind=="abilityused")
            {
                (p.card==0?cardCharges:charges)[p.player]=p.other;
                (p.card==0?cardCooldown:cooldown)[p.player]=Time.unscaledTime+p.amount;
                return;
            }
            if(p.kind=="peaexplosion"){Peas.Explosion(p);return;}
            if(p.kind=="tofureward"){ChaosTofuHud.Reward(p.player,p.other);return;}
            // All other kinds are passed to World.
            World.Event(p);
        }
        /// <summary>
        /// Returns true when a hit is absorbed: either a grace window is still open, or Rules
        /// breaks a shield, which is then broadcast.
        /// </summary>
        internal bool HostShield(int id)
        {
            if(grace.TryGetValue(id,out float until)&&until>Time.unscaledTime)return true;
            if(!Rules.BreakShield(id))return false;
            Emit(new ChaosPacket{kind="shieldbreak",player=id,amount=Settings["MedicGrace"]/10f});return true;
        }
        /// <summary>
        /// Only hits with a non-null cause can be absorbed.
        /// </summary>
        internal bool Protect(PlayerData p,Obstacles.Obstacle cause)
        {
            return cause&&PredictShield(p);
        }
        /// <summary>
        /// A client applies the absorption locally at once and sends a shield request; the host
        /// resolves it directly through HostShield.
        /// </summary>
        internal bool PredictShield(PlayerData p)
        {
            if(!p||!p.IsOwner||p.isDead.Value||!Rules.RoundActive||!Racing||
                CyvoLio.Expanded.ModifierImmunity.IsSuppressed(p.playerIndex.Value))return false;
            if(grace.TryGetValue(p.playerIndex.Value,out float until)&&until>Time.unscaledTime)return true;
            if(!Rules.shields.TryGetValue(p.playerIndex.Value,out bool shield)||!shield)return false;
            if(IsHost)return HostShield(p.playerIndex.Value);
            // A client immediately predicts the shield's one-hit absorption.
            Rules.shields[p.playerIndex.Value]=false;
            grace[p.playerIndex.Value]=Time.unscaledTime+Settings["MedicGrace"]/10f;
            Request(new ChaosPacket{kind="shield",player=p.playerIndex.Value});return true;
        }
        /// <summary>
        /// True while the local dash window is open or World's latest frame for that player reports
        /// a dash.
        /// </summary>
        internal bool IsDashing(int id)
        { return (dashUntil.TryGetValue(id,out float until)&&until>Time.unscaledTime)||
            (World.Get(id)!=null&&World.Get(id).dash); }
        /// <summary>
        /// Host only; a shield or grace can absorb the kill. The token is 0 when there is no
        /// attacker.
        /// </summary>
        internal void Kill(int id,int attacker=-1,string cause="Mod attack")
        { 
            var p=Find(id);
            if(IsHost&&p&&!p.isDead.Value&&!p.finishedRace.Value&&!HostShield(id))
                Emit(new ChaosPacket{kind="kill",player=id,statToken=attacker>=0?LanleVo.RaceWorkshop.WorkshopKillCredit.Authorize(attacker,cause):0});
        }
        /// <summary>
        /// Clamped to magnitude 160, so (300,0,0) is queued as (160,0,0).
        /// </summary>
        internal void Impulse(int id,Vector3 v){if(IsHost&&Rules.RoundActive&&Racing&&Finite(v)&&!CyvoLio.Expanded.ModifierImmunity.IsSuppressed(id))World.QueueForce(id,Vector3.ClampMagnitude(v,160));}
        /// <summary>
        /// Host only. Clears links and round rules, then broadcasts the inactive state so clients
        /// clear theirs.
        /// </summary>
        internal void EndRound()
        {
            if(!IsHost||!Rules.RoundActive)return;
            Links.Clear();Rules.End();RefreshProtectedCars();selectors.Clear();requests.Clear();World.ClearRound(false);Snapshot();
        }
        /// <summary>
        /// Clears every per-round and per-session map, and tolerates Links, Peas or World not yet
        /// being created.
        /// </summary>
        internal void Reset()
        {
            Stunts.Clear();
            localStuntTotals.Clear();
            UiSession++;
            hornHeld.Clear();
            if(Links!=null)Links.Clear();
            if(Peas!=null)Peas.Reset();
            Rules.Reset();RefreshProtectedCars();
            selectors.Clear();requests.Clear();grace.Clear();invisible.Clear();dashUntil.Clear();
            charges.Clear();cooldown.Clear();cardCharges.Clear();cardCooldown.Clear();
            if(World!=null)World.ClearRound(true);
        }
        /// <summary>
        /// Compares the current immune set with the last one seen and re-runs ApplyModifiers,
        /// through reflection, only on owned cars whose immunity changed.
        /// </summary>
        void RefreshProtectedCars()
        {
            var immune=new HashSet<int>(Rules.ImmunePlayers());if(immune.SetEquals(lastImmune))return;
            var changed=new HashSet<int>(immune);changed.SymmetricExceptWith(lastImmune);
            lastImmune.Clear();foreach(int id in immune)lastImmune.Add(id);
            var refresh=AccessTools.Method(typeof(SphereCarController),"ApplyModifiers");
            if(refresh==null||!Game.GameManager.instance)return;
            foreach(var p in Game.GameManager.Players)
                if(p&&p.IsOwner&&p.controller&&changed.Contains(p.playerIndex.Value))
                {try{refresh.Invoke(p.controller,null);}catch(Exception e){Logger.LogWarning("Nuh-Uh modifier refresh failed for player "+p.playerIndex.Value+": "+e.Message);}}
            if(IsHost)Note("The Nuh-Uh protected: "+string.Join(",",immune.OrderBy(x=>x).Select(x=>x.ToString()).ToArray()));
        }
        /// <summary>
        /// Host only. Steps and clamps the value; with step 1, min 0 and max 5, a value of 5 with
        /// delta +1 stays 5. The value is then saved and broadcast.
        /// </summary>
        internal void Setting(int index,int delta)
        {
            if(!IsHost)return;var o=Settings.options[index];
            o.value=Mathf.Clamp(o.value+delta*o.step,o.min,o.max);o.config.Value=o.value;
            if(o.key=="PeaMatch")Rules.ConfigurePeasLifetime(o.value==1);
            Config.Save();Snapshot();
        }
        /// <summary>
        /// Host only. Restores every default, updates the pea lifetime rule, saves and broadcasts.
        /// </summary>
        internal void ResetSettings()
        {
            if(!IsHost)return;
            foreach(var o in Settings.options){o.value=o.defaultValue;o.config.Value=o.value;}
            Rules.ConfigurePeasLifetime(Settings["PeaMatch"]==1);
            Config.Save();Snapshot();
        }
        /// <summary>
        /// Clients never block the start. The host requires every other connected client to have
        /// completed the handshake with a matching catalog.
        /// </summary>
        internal bool CanStart()
        {
            if(!IsHost)return true;
            EnsureCards();
            bool ok=network.ConnectedClientsIds.All(i=>i==network.LocalClientId||(peers.ContainsKey(i)&&peers[i]==catalog));
            if(!ok)Logger.LogWarning("Start paused: every client must install Chaos Pack and finish the compatibility handshake.");
            return ok;
        }
        /// <summary>
        /// Acts only on the press edge. A Thief uses the role steal instead of the card, but a
        /// Camouflager holding the card triggers both.
        /// </summary>
        internal void Horn(PlayerData player,bool pressed)
        {
            if(!player||!player.IsOwner)return;int id=player.playerIndex.Value;
            if(CyvoLio.Expanded.ModifierImmunity.IsSuppressed(id))return;
            if(!pressed){hornHeld.Remove(id);return;}
            if(!hornHeld.Add(id))return;
            if(Rules.HasRole(id,Role.Camouflager)||Rules.HasRole(id,Role.Thief))Ability(player,true);
            if(Rules.Has(id,MomentumTheftCard)&&!Rules.HasRole(id,Role.Thief))Ability(player,false);
        }
        /// <summary>
        /// Card 1 is sent for the role ability and card 0 for the card ability; every call uses a
        /// new, increasing serial.
        /// </summary>
        internal void Ability(PlayerData p,bool role)
        {
            if(!p||!p.IsOwner||!Racing||Menus.SettingsMenu.IsOpen||CyvoLio.Expanded.ModifierImmunity.IsSuppressed(p.playerIndex.Value))return;
            Request(new ChaosPacket{kind="ability",player=p.playerIndex.Value,card=role?1:0,serial=++serial});
        }
        /// <summary>
        /// Accepts 1 to 8 stunts per call. The cumulative total is the serial, so reports of 3 and
        /// then 2 send serials 3 and 5.
        /// </summary>
        internal void Stunt(PlayerData player,int count)
        {
            if(!player||!player.IsOwner||count<=0||count>8||
                CyvoLio.Expanded.ModifierImmunity.IsSuppressed(player.playerIndex.Value)||
                !Rules.HasRole(player.playerIndex.Value,Role.Stuntman))return;
            int id=player.playerIndex.Value;
            localStuntTotals.TryGetValue(id,out int total);
            localStuntTotals[id]=total+count;
            Request(new ChaosPacket{kind="stunt",player=id,serial=total+count});
        }
        /// <summary>
        /// Opens a 0.65 s dash window, measured in unscaled time.
        /// </summary>
        internal void Dash(PlayerData p){if(p)dashUntil[p.playerIndex.Value]=Time.unscaledTime+.65f;}
        internal void EnableTofuGate(){Rules.TofuEnabled=true;}
        /// <summary>
        /// Unregisters the handler, removes patches, disposes World and destroys the created cards
        /// and icons.
        /// </summary>
        void OnDestroy()
        {
            if(network&&network.CustomMessagingManager!=null)network.CustomMessagingManager.UnregisterNamedMessageHandler(Message);
            if(harmony!=null)harmony.UnpatchSelf();if(World!=null)World.Dispose();
            foreach(var card in Cards)if(card)Destroy(card);foreach(var icon in icons)if(icon)Destroy(icon);
            if(Instance==this)Instance=null;
        }
        /// <summary>
        /// Indexed like Titles and Details; entries stay null until EnsureCards builds them.
        /// </summary>
        internal readonly Obstacles.ObstacleDescription[] Cards=new Obstacles.ObstacleDescription[11];
        /// <summary>
        /// Thumbnails created for new cards, destroyed in OnDestroy.
        /// </summary>
        readonly List<UnityEngine.Texture2D> icons=new List<UnityEngine.Texture2D>();
        /// <summary>
        /// Maps each card's own LocalizedString objects to display text; CustomText reads it.
        /// </summary>
        internal readonly Dictionary<UnityEngine.Localization.LocalizedString,string> Text=
            new Dictionary<UnityEngine.Localization.LocalizedString,string>();
        internal static readonly string[] Titles={"The Hot Potato","The Chaos Gate","Magnetic Mayhem","Momentum Theft",
            "Echo Traffic","Tron Trails","Linked Drivers","The Nuh-Uh","Roles","Explosive Peas","Tofu Driver"};
        internal static readonly string[] Details={"Pass the bomb by touching another car before its fuse expires.",
            "Place an orange chaos gate. The first crossing each race activates one effect and clears the trigger surface for everyone.",
            "Next race: strong alternating sideways attraction and repulsion between nearby cars.",
            "Next race: honk to steal a percentage of a nearby opponent's momentum. Direction is preserved, including dangerous falling momentum.",
            "Next race: a delayed copy follows your route. Other players touching it die; its owner is immune.",
            "Next race: leave a temporary lethal trail. You are immune to your own trail.",
            "Next race only: pair drivers with an elastic tether. Scores and victory conditions remain individual.",
            "No.",
            "Assign everyone a random role: Camouflager, Medic, Thief, Fragile or Stuntman. Roles reshuffle each race by default.",
            "All peas explode on impact, launching nearby players for the rest of the match.",
            "Next race: everyone earns bonus points for cumulative controlled drift time."};
        /// <summary>
        /// peers maps a client id to the catalog hash from its accepted hello; selectors holds the
        /// players who queued a card.
        /// </summary>
        readonly Dictionary<ulong,string> peers=new Dictionary<ulong,string>();readonly HashSet<int> selectors=new HashSet<int>();
        /// <summary>
        /// The immune set from the last refresh, used to find players whose immunity changed.
        /// </summary>
        readonly HashSet<int> lastImmune=new HashSet<int>();
        /// <summary>
        /// requests holds the last accepted ability serial per player; dashUntil holds local dash
        /// end times.
        /// </summary>
        readonly Dictionary<int,int> requests=new Dictionary<int,int>();readonly Dictionary<int,float> dashUntil=new Dictionary<int,float>();
        /// <summary>
        /// grace holds the unscaled time until which hits are absorbed; invisible holds camouflage
        /// end times.
        /// </summary>
        internal readonly Dictionary<int,float> grace=new Dictionary<int,float>(),invisible=new Dictionary<int,float>();
        /// <summary>
        /// Role-ability charge values reported by the host, per player.
        /// </summary>
        internal readonly Dictionary<int,int> charges=new Dictionary<int,int>();
        /// <summary>
        /// Role-ability cooldown end times, in unscaled time.
        /// </summary>
        internal readonly Dictionary<int,float> cooldown=new Dictionary<int,float>();
        /// <summary>
        /// Card-ability charge values reported by the host, per player.
        /// </summary>
        internal readonly Dictionary<int,int> cardCharges=new Dictionary<int,int>();
        /// <summary>
        /// Card-ability cooldown end times, in unscaled time.
        /// </summary>
        internal readonly Dictionary<int,float> cardCooldown=new Dictionary<int,float>();
    }
}
