/*
 * Implements the rule state and client-side visuals for chaos rounds. ChaosRules holds per-player
 * roles, card grants, links, shields, energy and bomb state. Cards are queued between rounds,
 * Begin promotes the queued choices into a new round, and query and action methods such as
 * HasRole, Has, Claim, Pass, Spend, Ability and CanTether gate behaviour while RoundActive is
 * true. End and Reset then clear that state. ChaosSettings binds host rule integers to a BepInEx
 * config file and exchanges them as a positional array. ChaosPotatoDisplay, ChaosRoundedPanel and
 * ChaosRoleNoticeState draw the two-digit countdown face, generate a rounded UI sprite, and time
 * the short role notice.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LanleVo.ChaosSystems
{
    /// <summary>
    /// Build must run before SetRemaining or LateUpdate have any effect. The face is a separate
    /// root object rather than a child, so it inherits no rotation or scale: LateUpdate repositions
    /// it every frame and OnDestroy destroys it by hand.
    /// </summary>
    internal sealed class ChaosPotatoDisplay:MonoBehaviour
    {
        Transform face;
        Material on,off;
        /// <summary>
        /// Indexed [digit, segment], where digit 0 is the tens digit and segment is also the bit
        /// position tested in Masks.
        /// </summary>
        readonly Renderer[,] bars=new Renderer[2,7];
        /// <summary>
        /// Starts at -1 so the first SetRemaining call always repaints, whatever value it receives.
        /// </summary>
        int shown=-1;
        /// <summary>
        /// Bit s of Masks[d] decides whether segment s is lit when digit d is shown.
        /// </summary>
        static readonly int[] Masks={63,6,91,79,102,109,125,7,127,111};
        internal void Build()
        {
            var root=new GameObject("Hot Potato LED face");face=root.transform;
            var backplate=ChaosVisual.Shape(PrimitiveType.Cube,"LED backplate",new Color(.018f,.018f,.023f),new Vector3(.60f,.34f,.045f));
            backplate.transform.SetParent(face,false);
            on=ChaosVisual.Material(new Color(1,.08f,.015f));off=ChaosVisual.Material(new Color(.13f,.018f,.012f));
            var owned=backplate.GetComponent<ChaosMaterials>();owned.owned.Add(on);owned.owned.Add(off);
            for(int digit=0;digit<2;digit++)for(int segment=0;segment<7;segment++)
            {
                // Segment layout as seen from the camera: 0 top, 1 upper right, 2 lower right, 3
                // bottom, 4 lower left, 5 upper left, 6 middle; 0, 3 and 6 are the horizontal
                // bars.
                bool horizontal=segment==0||segment==3||segment==6;
                float x=(digit==0?-.145f:.145f)+(horizontal?0:(segment==1||segment==2)?.062f:-.062f);
                float y=segment==0?.104f:(segment==1||segment==5)?.052f:segment==3?-.104f:(segment==2||segment==4)?-.052f:0f;
                var bar=ChaosVisual.Shape(PrimitiveType.Cube,"LED "+digit+"/"+segment,new Color(1,.08f,.015f),horizontal?new Vector3(.140f,.027f,.012f):new Vector3(.027f,.090f,.012f));
                // The face's forward axis points at the camera, so its local +x appears on the
                // viewer's left. Negating x puts digit 0 on the viewer's left. A z of .037 sits
                // the bars just proud of the backplate's front surface at .0225.
                bar.transform.SetParent(face,false);bar.transform.localPosition=new Vector3(-x,y,.037f);bars[digit,segment]=bar.GetComponent<Renderer>();
            }
            // Because shown is still -1, this paints 00 with lit and unlit materials straight
            // away.
            SetRemaining(0);
        }
        internal void SetRemaining(float remaining)
        {
            // Rounds up and clamps to two digits. For example, 7.2 seconds becomes 8, giving
            // digits {0,8}, while 150 shows 99. Repeating the same whole number returns early, so
            // materials are swapped only when the displayed value changes.
            int value=Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(0,remaining)),0,99);if(value==shown)return;shown=value;
            int[] digits={value/10,value%10};
            for(int digit=0;digit<2;digit++)for(int segment=0;segment<7;segment++)
            {
                // Swaps sharedMaterial between the two materials made in Build, so no per-renderer
                // material copies are created.
                if(bars[digit,segment])bars[digit,segment].sharedMaterial=((Masks[digits[digit]]&(1<<segment))!=0)?on:off;
            }
        }
        void OnDestroy(){if(face)UnityEngine.Object.Destroy(face.gameObject);}
        void LateUpdate()
        {
            if(!face||!Camera.main)return;
            Vector3 toward=Camera.main.transform.position-transform.position;
            // Skips the frame when the camera sits on the object, since a zero vector has no
            // direction to normalise or look along.
            if(toward.sqrMagnitude<.0001f)return;toward.Normalize();
            // Uses the largest absolute world scale axis, so the face grows with the object and
            // floats .44 of that scale in front of it toward the camera.
            float scale=Mathf.Max(Mathf.Abs(transform.lossyScale.x),Mathf.Abs(transform.lossyScale.y),Mathf.Abs(transform.lossyScale.z));
            face.position=transform.position+toward*(.44f*scale);
            face.rotation=Quaternion.LookRotation(toward,Vector3.up);
            face.localScale=Vector3.one*scale;
        }
    }

    /// <summary>
    /// Decides whether the role notice is visible: it shows for three seconds after the session or
    /// epoch changes.
    /// </summary>
    public sealed class ChaosRoleNoticeState
    {
        int session=-1,epoch=-1;double until;
        public bool Show(int currentSession,int currentEpoch,bool eligible,double now)
        {
            if(!eligible)return false;
            // The timer restarts only on a change seen while eligible. A change at now=10 keeps
            // Show true until 13, and calls made while ineligible do not record the change.
            if(session!=currentSession||epoch!=currentEpoch){session=currentSession;epoch=currentEpoch;until=now+3;}
            return now<until;
        }
        /// <summary>
        /// Returns an empty string for any role without a listed description.
        /// </summary>
        public static string Description(Role role)
        {
            switch(role)
            {
                case Role.Camouflager:return "Press the horn to turn invisible to other drivers briefly.";
                case Role.Medic:return "Your shield absorbs one lethal prop hit or a player's dash.\nAlways active — no button needed.";
                case Role.Thief:return "Press the horn to steal momentum from a nearby opponent.";
                case Role.Stuntman:return "Complete a barrel roll, frontflip or backflip for a massive speed boost and one dash restored.\nOrdinary jumps do not count. Further stunts refresh the boost. Drift time adds up across the race to earn Tofu Driver bonus points.";
                case Role.Fragile:return "A hard collision with another car blows up both of you!\nAlways active — no button needed.";
                default:return "";
            }
        }
    }
    /// <summary>
    /// Gives a UI object a generated rounded-corner sprite and owns that texture and sprite until
    /// destroyed.
    /// </summary>
    public sealed class ChaosRoundedPanel:MonoBehaviour
    {
        Texture2D texture;Sprite sprite;
        internal static void Add(GameObject obj)
        {
            var panel=obj.AddComponent<ChaosRoundedPanel>();
            panel.texture=new Texture2D(64,64,TextureFormat.RGBA32,false){name="Rounded charcoal panel",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
            // Fills a 64×64 white mask whose opaque inner box spans 14 to 50, with corners of
            // radius 14 and a one-pixel soft edge. A pixel at (0,32) is 13.5 outside the box,
            // giving alpha 1, while a pixel at (0,0) is about 19.1 outside, giving alpha 0.
            var pixels=new Color[64*64];for(int y=0;y<64;y++)for(int x=0;x<64;x++){float dx=Mathf.Max(14-(x+.5f),x+.5f-50),dy=Mathf.Max(14-(y+.5f),y+.5f-50);float outside=Mathf.Sqrt(Mathf.Max(0,dx)*Mathf.Max(0,dx)+Mathf.Max(0,dy)*Mathf.Max(0,dy));pixels[y*64+x]=new Color(1,1,1,Mathf.Clamp01(14-outside+.5f));}
            panel.texture.SetPixels(pixels);panel.texture.Apply();
            // The 16-pixel slice borders cover the 14-pixel corners, so a sliced Image stretches
            // only the straight edges and the centre.
            panel.sprite=Sprite.Create(panel.texture,new Rect(0,0,64,64),new Vector2(.5f,.5f),100,0,SpriteMeshType.FullRect,new Vector4(16,16,16,16));
            var image=obj.GetComponent<Image>();if(!image)image=obj.AddComponent<Image>();
            // The sprite is white, so the Image colour alone sets the charcoal tint. Turning off
            // raycastTarget keeps the panel from intercepting pointer events.
            image.sprite=panel.sprite;image.type=Image.Type.Sliced;image.color=new Color(.055f,.065f,.085f,.97f);image.raycastTarget=false;
        }
        /// <summary>
        /// The texture and sprite were created in code, so they are destroyed here explicitly.
        /// </summary>
        void OnDestroy(){if(sprite)UnityEngine.Object.Destroy(sprite);if(texture)UnityEngine.Object.Destroy(texture);}
    }
    public enum Role { Camouflager, Medic, Thief, Fragile, Stuntman }
    /// <summary>
    /// Keyed by player id. Fields named Pending hold choices for the next round, and Begin moves
    /// them into the live fields.
    /// </summary>
    public sealed class ChaosRules
    {
        public readonly HashSet<int> pausedLinks=new HashSet<int>();readonly HashSet<int> pendingImmunity=new HashSet<int>();readonly HashSet<int> activeImmunity=new HashSet<int>();
        public readonly Dictionary<int, Role> roles=new Dictionary<int, Role>();
        /// <summary>
        /// A grants or pending value is a bit set in which bit n means card n, so only card numbers
        /// 0 to 31 fit.
        /// </summary>
        public readonly Dictionary<int, int> grants=new Dictionary<int, int>(),pending=new Dictionary<int, int>(),teams=new Dictionary<int, int>();
        public readonly Dictionary<int, bool> shields=new Dictionary<int, bool>();
        /// <summary>
        /// lastAbility and used are keyed by "player:ability" strings.
        /// </summary>
        public readonly Dictionary<int, float> energy=new Dictionary<int, float>();readonly Dictionary<string, double> lastAbility=new Dictionary<string, double>();readonly Dictionary<string, int> used=new Dictionary<string, int>();
        public bool RolesEnabled,TeamsEnabled,LinkAll,SabotageEnabled,Magnetic,PendingRoles,PendingTeams,PendingSabotage,PendingMagnetic,TofuEnabled,PendingTofu,ExplosivePeas,PendingPeas,PersistentPeas;
        /// <summary>
        /// Epoch increases on every Begin. Carrier is -1 when nobody holds the bomb, and Begin sets
        /// LastPass to -100 so the first pass is never blocked by the lockout.
        /// </summary>
        public bool RoundActive,PotatoTriggered;public int Epoch;public double FuseEnd,LastPass;public int Carrier=-1;
        public bool IsImmune(int player){return RoundActive && activeImmunity.Contains(player);}
        public int[] ImmunePlayers(){return activeImmunity.OrderBy(x=>x).ToArray();}
        public void SynchronizeImmunity(int[] ids){activeImmunity.Clear();if(ids!=null)foreach(var id in ids)if(id>=0)activeImmunity.Add(id);}
        public void QueueImmunity(int id){if(id>=0)pendingImmunity.Add(id);}
        /// <summary>
        /// True only for card numbers 2 to 10 when all three flags hold.
        /// </summary>
        public static bool CompleteModifier(int card,bool owner,bool selected,bool placing){return card>=2&&card<=10&&owner&&selected&&placing;}
        /// <summary>
        /// Returns -1 for a null draft, an out-of-range slot, or an entry outside the catalog. With
        /// draft {4,12} and catalogSize 10, slot 0 gives 4 and slot 1 gives -1.
        /// </summary>
        public static int DraftCatalogIndex(int slot,int[] draft,int catalogSize){return draft==null||slot<0||slot>=draft.Length||draft[slot]<0||draft[slot]>=catalogSize?-1:draft[slot];}
        public void ConfigurePeasLifetime(bool match)
        {
            // Can keep or end persistence but never start it: turning match mode off ends
            // persistent peas.
            PersistentPeas=match&&(PersistentPeas||ExplosivePeas);
        }
        public void Queue(int player,int card){if(card==9){PendingPeas=true;return;}
            // Cards 9, 2, 6, 8 and 10 set lobby-wide pending flags, and card 7 queues immunity for
            // the player. Any other card is OR'd into that player's pending bit set.
            if(card==2){PendingMagnetic=true;return;}if(card==6){PendingTeams=true;return;}if(card==7){QueueImmunity(player);return;}if(card==8){PendingRoles=true;return;}if(card==10){PendingTofu=true;return;}int g;pending.TryGetValue(player,out g);pending[player]=g|(1<<card);}
        public void Begin(int[] players,bool reshuffle,int seed, bool peasMatch = true, bool allLinked=false)
        {
            // Drops every tracked player absent from this round's list, which also frees the bomb
            // if one of them carried it.
            foreach(var id in roles.Keys.Concat(teams.Keys).Concat(pending.Keys).Distinct().Where(id=>!players.Contains(id)).ToArray())Remove(id);
            // Peas that are pending but not persistent last one round. With peasMatch false and
            // PendingPeas true, ExplosivePeas is on for this round while PersistentPeas ends up
            // false. Queued immunity applies only to players present now.
            PersistentPeas=peasMatch&&(PersistentPeas||PendingPeas);ExplosivePeas=PersistentPeas||PendingPeas;PendingPeas=false;activeImmunity.Clear();foreach(var id in pendingImmunity)if(players.Contains(id))activeImmunity.Add(id);pendingImmunity.Clear();
            // Once enabled, roles stay on until Reset. Magnetic, tofu and teams last only this
            // round, and sabotage is always off after Begin.
            Epoch++;RoundActive=true;PotatoTriggered=false;Carrier=-1;LastPass=-100;Magnetic=PendingMagnetic;PendingMagnetic=false;RolesEnabled|=PendingRoles;TofuEnabled=PendingTofu;PendingTofu=false;TeamsEnabled=PendingTeams;LinkAll=TeamsEnabled&&allLinked;teams.Clear();pausedLinks.Clear();SabotageEnabled=false;PendingRoles=PendingTeams=PendingSabotage=false;
            // Last round's grants, cooldowns, use counts, energy and shields are discarded here.
            grants.Clear();foreach(var g in pending)grants[g.Key]=g.Value;pending.Clear();lastAbility.Clear();used.Clear();energy.Clear();shields.Clear();
            if(RolesEnabled)
            {
                // Roles are redealt when the host asks for a reshuffle or nobody has a role yet.
                if(reshuffle||roles.Count==0)
                {
                    var assigned=AssignRoles(players,roles,new System.Random(seed));
                    roles.Clear();foreach(var it in assigned)roles[it.Key]=it.Value;
                }
                else
                {
                    // New joiners still receive a random role each round. Established
                    // drivers keep their match-long role until the host selects Reshuffle.
                    var random=new System.Random(seed);
                    foreach(var id in players.Where(id=>!roles.ContainsKey(id)))
                    {
                        var unused=Enum.GetValues(typeof(Role)).Cast<Role>().Where(x=>!roles.Values.Contains(x)).ToArray();
                        // Prefers a role nobody holds. Once every role is taken, it picks any role
                        // at random, so duplicates become possible.
                        roles[id]=unused.Length>0?unused[random.Next(unused.Length)]:(Role)Enum.GetValues(typeof(Role)).GetValue(random.Next(Enum.GetValues(typeof(Role)).Length));
                    }
                }
            }
            // teams was cleared earlier in Begin, so groups are rebuilt every round. Pairing seeds
            // a generator per player from seed plus p*31, so the same seed and player list always
            // give the same order.
            if(TeamsEnabled && players.Any(p=>!teams.ContainsKey(p)))
            {
                teams.Clear();
                // Consecutive pairs take team i/2. Five players give teams 0,0,1,1,2, which leaves
                // the last driver alone and unable to tether.
                if(LinkAll)foreach(int id in players)teams[id]=0;
                else{int[] order=players.OrderBy(p=>new System.Random(seed+p*31).Next()).ToArray();for(int i=0;i<order.Length;i++)teams[order[i]]=i/2;}
            }
            // Every player starts the round with 100 energy. The Medic check goes through HasRole,
            // so an immune Medic starts without a shield.
            foreach(int id in players){shields[id]=HasRole(id,Role.Medic);energy[id]=100.0f;}
        }
        /// <summary>
        /// Shuffles the role list and deals it round-robin, so roles repeat when players outnumber
        /// roles. It retries up to 100 times to give every returning player a role different from
        /// before, then returns the last attempt anyway.
        /// </summary>
        public static Dictionary<int, Role> AssignRoles(int[] players, IDictionary<int, Role> previous, System.Random random)
        {
            var result=new Dictionary<int, Role>();var base_=Enum.GetValues(typeof(Role)).Cast<Role>().ToList();
            for(int attempt=0;attempt<100;attempt++)
            {
                result.Clear();var bag=base_.OrderBy(x=>random.Next()).ToArray();
                for(int i=0;i<players.Length;i++)result[players[i]]=bag[i%bag.Length];
                if(players.All(p=>!previous.ContainsKey(p)||previous[p]!=result[p])) return result;
            }return result;
        }
        /// <summary>
        /// False when roles are off or the player is immune, so immunity suppresses every role
        /// effect.
        /// </summary>
        public bool HasRole(int player, Role role){Role found;return !IsImmune(player) && RolesEnabled && roles.TryGetValue(player,out found)&&found==role;}
        public bool Has(int player,int card){if(!RoundActive||IsImmune(player))return false;int bits;return grants.TryGetValue(player,out bits)&&(bits&(1<<card))!=0;}
        /// <summary>
        /// Only the first claim of a round succeeds, because PotatoTriggered stays set until the
        /// next Begin. The claim starts the fuse, for example now 50 with fuse 20 gives FuseEnd 70.
        /// </summary>
        public bool Claim(int player,double now,double fuse)
        {
            if(!RoundActive||PotatoTriggered||IsImmune(player)||player<0||!Finite(now)||!Finite(fuse)||fuse<=0)return false;
            PotatoTriggered=true;Carrier=player;FuseEnd=now+fuse;LastPass=now;return true;
        }
        public bool Pass(int player,double now,double lockout)
        {
            // A pass needs a different non-immune target, the lockout elapsed since the last claim
            // or pass, and an unexpired fuse. With lockout 1 after a claim at 50, a pass at 50.5
            // fails and one at 51.2 succeeds.
            if(!RoundActive||Carrier<0||IsImmune(player)||player<0||player==Carrier||!Finite(now)||!Finite(lockout)||lockout<0||now-LastPass<lockout||now>=FuseEnd)return false;
            Carrier=player;LastPass=now;return true;
        }
        public bool Spend(int player,float cost)
        {
            // Fails for players without an energy entry, which only Begin creates, and for
            // negative costs. A failed spend leaves energy unchanged.
            if(!RoundActive||!Finite(cost))return false;
            float value;
            if(!energy.TryGetValue(player,out value)||cost<0||value<cost)return false;
            energy[player]=value-cost;
            return true;
        }
        public void Recharge(int player,float amount)
        {
            if(!RoundActive||!Finite(amount)||amount<0)return;
            float value;
            // Results are clamped to 0 to 100, and players without an entry are ignored.
            if(energy.TryGetValue(player,out value))energy[player]=Math.Max(0,Math.Min(100,value+amount));
        }
        public bool Ability(int player,string ability,double now,double cooldown,int allowance)
        {
            if(!RoundActive||!Finite(now)||!Finite(cooldown)||cooldown<0||allowance<0)return false;
            string key=player+":"+ability;double previous;int count;
            used.TryGetValue(key,out count);
            // A zero cooldown or allowance means no limit. With cooldown 8 after a use at 10, a
            // call at 17 fails and one at 18 succeeds, and only successful calls count toward the
            // allowance.
            if((lastAbility.TryGetValue(key,out previous)&&now<previous+cooldown)||(allowance>0&&count>=allowance))return false;
            lastAbility[key]=now;used[key]=count+1;return true;
        }
        static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
        /// <summary>
        /// A shield absorbs exactly one hit: the first call consumes it and later calls return
        /// false.
        /// </summary>
        public bool BreakShield(int player){bool has;if(!RoundActive||!shields.TryGetValue(player,out has)||!has)return false;shields[player]=false;return true;}
        public bool CanTether(int a,int b){int x,y;if(!RoundActive||!TeamsEnabled||IsImmune(a)||IsImmune(b)||a==b||!teams.TryGetValue(a,out x)||!teams.TryGetValue(b,out y)||x!=y||pausedLinks.Contains(x))return false;if(!LinkAll)return true;
            // In a whole-lobby link the adjacency is circular: the first and
            // last drivers of the ordered ring are neighbours as well.
            int[] ring=teams.Where(t=>t.Value==x).Select(t=>t.Key).OrderBy(id=>id).ToArray();
            // Fewer than two linked drivers cannot tether, and two are simply each other's
            // neighbours.
            if(ring.Length<2)return false;if(ring.Length==2)return true;
            // With ring {2,5,9,14}, the pairs 2–5, 5–9, 9–14 and 14–2 may tether, while 2–9 may
            // not.
            int ai=Array.IndexOf(ring,a),bi=Array.IndexOf(ring,b);return ai>=0&&bi>=0&&(Math.Abs(ai-bi)==1||Math.Abs(ai-bi)==ring.Length-1);}
        /// <summary>
        /// Removes every member of the group and clears its pause flag, so the group stops existing
        /// rather than pausing.
        /// </summary>
        public void BreakPair(int pair){foreach(var id in teams.Where(x=>x.Value==pair).Select(x=>x.Key).ToArray())teams.Remove(id);pausedLinks.Remove(pair);}
        /// <summary>
        /// Keeps roles, grants, energy and pending choices for the next Begin. Grants are inert in
        /// the meantime because Has requires RoundActive.
        /// </summary>
        public void End(){activeImmunity.Clear();ExplosivePeas=false;pausedLinks.Clear();RoundActive=false;Carrier=-1;TofuEnabled=false;shields.Clear();TeamsEnabled=LinkAll=false;teams.Clear();}
        /// <summary>
        /// Unlike End, also wipes pending choices, roles, peas persistence and every enable flag.
        /// </summary>
        public void Reset(){pendingImmunity.Clear();activeImmunity.Clear();ExplosivePeas=PendingPeas=PersistentPeas=false;End();roles.Clear();grants.Clear();pending.Clear();teams.Clear();energy.Clear();lastAbility.Clear();used.Clear();RolesEnabled=TeamsEnabled=SabotageEnabled=Magnetic=PendingRoles=PendingTeams=PendingSabotage=PendingMagnetic=PendingTofu=TofuEnabled=false;}
        /// <summary>
        /// If the carrier leaves, the bomb has no holder: Pass then fails because Carrier is
        /// negative, and Claim fails because PotatoTriggered remains set.
        /// </summary>
        public void Remove(int player){pendingImmunity.Remove(player);activeImmunity.Remove(player);roles.Remove(player);grants.Remove(player);pending.Remove(player);teams.Remove(player);shields.Remove(player);energy.Remove(player);if(Carrier==player)Carrier=-1;}
    }
    /// <summary>
    /// value is the live clamped setting, defaultValue its initial value, and config the bound
    /// BepInEx entry.
    /// </summary>
    public sealed class ChaosOption{public string key,title;public int value,defaultValue,min,max,step; public ConfigEntry<int> config;}
    internal sealed class ChaosSettings
    {
        internal readonly List<ChaosOption> options=new List<ChaosOption>();
        /// <summary>
        /// The order of these Add calls fixes each option's index in Values and Apply, so both
        /// sides must build options in the same order.
        /// </summary>
        internal ChaosSettings(ConfigFile file)
        {
            Add(file,"Fuse","Hot Potato fuse (seconds)",20,3,120);
            Add(file,"PassLockout","Bomb transfer lockout (tenths)",10,1,50);
            Add(file,"MagnetRange","Magnetic range (metres)",12,2,40);
            Add(file,"MagnetStrength","Magnetic sideways strength",24,1,80);
            Add(file,"SideCap","Magnetic sideways speed cap",14,2,40);
            Add(file,"AbilityCooldown","Role ability cooldown (seconds)",8,0,60);
            Add(file,"AbilityCharges","Role uses per round (0 unlimited)",0,0,100);
            Add(file,"MomentumCooldown","Momentum card cooldown (seconds)",8,0,60);
            Add(file,"MomentumCharges","Momentum card uses (0 unlimited)",0,0,100);
            Add(file,"StealPercent","Momentum stolen (percent)",40,5,80,5);
            Add(file,"StealRange","Momentum theft range",8,2,30);
            Add(file,"CamoDuration","Camouflage duration (seconds)",4,1,15);
            Add(file,"MedicGrace","Medic invulnerability (tenths)",5,1,30);
            Add(file,"FragileImpact","Fragile closing speed threshold",10,2,40);
            Add(file,"ShuffleRoles","Roles: fixed for the match",0,0,0);
            Add(file,"EchoDelay","Echo delay (seconds)",3,1,8);
            Add(file,"TrailAge","Tron trail lifetime (seconds)",10,2,30);
            Add(file,"TrailLength","Tron trail max length (metres)",80,10,200,10);
            Add(file,"TetherDeathMode","Linked drivers: on death",0,0,1);
            Add(file,"TetherLength","Linked-driver tether slack (metres)",8,2,20);
            Add(file,"TetherStrength","Linked-driver tether strength",8,1,30);
            Add(file,"GateDashTime","Gate unlimited-dash duration",8,1,30);
            Add(file,"PeaRadius","Explosive pea blast radius (metres)",2,1,20);
            Add(file,"PeaKnockback","Explosive peas: explosion force",30,0,100);
            Add(file,"PeaDeathOnImpact","Explosive peas: death on impact",0,0,1);
            Add(file,"PeaMatch","Explosive peas: duration",1,0,1);
            Add(file,"PeaAOE","Explosive peas: area of effect",1,0,1);
            Add(file,"StuntmanMultiplier","Stuntman speed multiplier",3,2,8);
            Add(file,"StuntmanDuration","Stuntman boost duration (seconds)",4,1,15);
            Add(file,"DraftCard","Guaranteed test card in next draft",0,0,11);
            Add(file,"TetherGroupMode","Linked Drivers: grouping",0,0,1);
            Add(file,"GateDuration","Chaos Gate: physics event duration (seconds)",8,2,30);
            Add(file,"GateStrength","Chaos Gate: physics intensity (%)",100,25,200);
            Add(file,"GateWeapons","Chaos Gate: grant weapons",1,0,1);
            Add(file,"GateModifiers","Chaos Gate: grant modifiers",1,0,1);
            Add(file,"GatePhysics","Chaos Gate: physics and grip events",1,0,1);
            Add(file,"GateTraps","Chaos Gate: spawn temporary traps",1,0,1);
            Add(file,"GateDangerous","Chaos Gate: allow instant mass elimination",0,0,1);
            Add(file,"GateCombos","Chaos Gate: allow multi-event rolls",1,0,1);
            Add(file,"TofuSeconds","Tofu Driver: cumulative drift seconds per point",2,1,8);
            Add(file,"TofuCap","Tofu Driver: bonus points per player per round",5,1,20);
            Add(file,"TofuMinSpeed","Tofu Driver: minimum speed (m/s)",7,3,25);
            Add(file,"GateTrapHell","Chaos Gate: allow 50-trap Trap Hell",1,0,1);
            Add(file,"GateTestEvent","Chaos Gate TEST: forced event (0 random, 1 retired)",0,0,44);
        }
        void Add(ConfigFile file,string key,string title,int value,int min,int max,int step=1)
        {
            // A range validator is attached only when max exceeds min, so a fixed option such as
            // ShuffleRoles (0 to 0) has a plain description.
            var description = max > min
                ? new ConfigDescription(title, new AcceptableValueRange<int>(min, max))
                : new ConfigDescription(title);
            // Binds each key under the "Host Rules" section with the given default.
            options.Add(new ChaosOption{key=key,title=title,value=value,defaultValue=value,min=min,max=max,step=step,config=file.Bind("Host Rules",key,value,description)});
        }
        /// <summary>
        /// List.Find returns null for an unknown key, so reading one throws NullReferenceException.
        /// </summary>
        internal int this[string key]{get{return options.Find(x=>x.key==key).value;}}
        /// <summary>
        /// Copies file values into the live options, clamped to each option's range.
        /// </summary>
        internal void Reload(){foreach(var option in options){option.value=Math.Max(option.min,Math.Min(option.max,option.config.Value));}}
        internal int[] Values(){return options.ConvertAll(x=>x.value).ToArray();}
        /// <summary>
        /// Ignores null arrays and arrays of the wrong length. Values are clamped but not written
        /// back to the config file.
        /// </summary>
        internal void Apply(int[] values){if(values==null||values.Length!=options.Count)return;for(int i=0;i<values.Length;i++)options[i].value=Math.Max(options[i].min,Math.Min(options[i].max,values[i]));}
    }
}
