/*
 * Holds the state, settings and owned UI resources for a chaos game mode. ChaosRules collects
 * queued card effects in pending flags and per-player bitmasks; Begin turns them into the active
 * state for a round, and End or Reset clears that state, so effects queued with Queue only apply
 * after the next Begin. ChaosSettings binds integer options to a BepInEx config file and exchanges
 * them as an array ordered like its option list. ChaosRoundedPanel and ChaosMaterials create or
 * hold textures, sprites and materials and destroy them when their GameObject goes.
 * ChaosRoleNoticeState opens a three-second role notice window each time the session or epoch
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanleVo.ExtendedCore;

namespace LanleVo.ChaosSystems
{
    public sealed class ChaosRoleNoticeState {
        /// <summary>
        /// Both start at -1, so the first eligible call with any non-negative session and epoch
        /// opens a window.
        /// </summary>
        int session = -1, epoch = -1; double until;
        /// <summary>
        /// A changed session or epoch restarts the window at now + 3; e.g. a new epoch seen at
        /// now=10 returns true at 12 and false from 13. Ineligible calls return false without
        /// recording anything, so the window starts at the first eligible call.
        /// </summary>
        public bool Show(int currentSession, int currentEpoch, bool eligible, double now) {
            if (!eligible) return false;
            if (session != currentSession || epoch != currentEpoch) { session = currentSession; epoch = currentEpoch; until = now + 3; }
            return now < until;
        }
        /// <summary>
        /// Roles not listed here get an empty string.
        /// </summary>
        public static string Description(Role role) {
            switch (role) {
                case Role.Camouflager: return "Press the horn to turn invisible to other drivers briefly.";
                case Role.Medic: return "Your shield absorbs one lethal prop hit or a player's dash.\nAlways active — no button needed.";
                case Role.Thief: return "Press the horn to steal momentum from a nearby opponent.";
                case Role.Stuntman: return "Complete a barrel roll, frontflip or backflip for a massive speed boost and one dash restored.\nOrdinary jumps do not count. Further stunts refresh the boost.";
                case Role.Fragile: return "A hard collision with another car blows up both of you!\nAlways active — no button needed.";
                default: return "";
            }
        }
    }
    /// <summary>
    /// Builds a white alpha mask with 14-pixel rounded corners and shows it as a sliced Image, so
    /// the corners keep their size while the panel stretches and the Image colour tints it.
    /// </summary>
    public sealed class ChaosRoundedPanel : MonoBehaviour {
        Texture2D texture; Sprite sprite;
        internal static void Add(GameObject obj) {
            var panel = obj.AddComponent<ChaosRoundedPanel>();
            panel.texture = new Texture2D(64,64,TextureFormat.RGBA32,false) { name = "Rounded charcoal panel", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color[64*64]; const float radius=14f, size=64f;
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                // Each term measures how far the pixel centre lies past the centre of a corner
                // arc; inside the straight middle band it is negative. E.g. x=0 gives 14-0.5=13.5,
                // x=32 gives max(-18.5,-17.5)=-17.5.
                float dx = Mathf.Max(radius - (x + 0.5f), (x + 0.5f) - (size - radius)), dy = Mathf.Max(radius - (y + 0.5f), (y + 0.5f) - (size - radius));
                // Negative components are dropped, so only pixels in the corner squares have a
                // non-zero distance.
                float distance = Mathf.Sqrt(Mathf.Max(0f,dx)*Mathf.Max(0f,dx) + Mathf.Max(0f,dy)*Mathf.Max(0f,dy));
                // Alpha is 1 inside the arc and fades over about one pixel at its edge; pixel
                // (0,0) has distance sqrt(2·13.5²)≈19.09, so alpha is clamped to 0.
                pixels[y*64+x] = new Color(1,1,1,Mathf.Clamp01(radius - distance + 0.5f));
            } panel.texture.SetPixels(pixels); panel.texture.Apply();
            // The 16-pixel border is wider than the 14-pixel radius, so the whole curve lies in
            // the corner slices that are never stretched.
            panel.sprite = Sprite.Create(panel.texture, new Rect(0,0,64,64), new Vector2(.5f,.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(16,16,16,16));
            var image = obj.GetComponent<Image>(); if (!image) image = obj.AddComponent<Image>();
            image.sprite = panel.sprite; image.type = Image.Type.Sliced; image.color = new Color(.055f,.065f,.085f,.97f); image.raycastTarget = false;
        }
        /// <summary>
        /// The texture and sprite are created at runtime, so they are destroyed here when the
        /// component goes.
        /// </summary>
        void OnDestroy() { if (sprite) Destroy(sprite); if (texture) Destroy(texture); }
    }
    public sealed class ChaosRules
    {
        public bool RolesEnabled, TeamsEnabled, SabotageEnabled, Magnetic;
        /// <summary>
        /// Pending flags are set by Queue and copied into the active ones by Begin.
        /// </summary>
        public bool PendingRoles, PendingTeams, PendingSabotage, PendingMagnetic;
        public bool ExplosivePeas, PendingPeas, PersistentPeas;
        public bool RoundActive, PotatoTriggered;
        public int Epoch;
        public double FuseEnd, LastPass;
        /// <summary>
        /// Card 7 queues a player here; Begin moves only ids still in the player list into the
        /// active set.
        /// </summary>
        readonly HashSet<int> pendingImmunity = new HashSet<int>(), activeImmunity = new HashSet<int>();
        public readonly Dictionary<int, Role> roles = new Dictionary<int, Role>();
        /// <summary>
        /// grants and pending hold a bitmask per player with bit n set for card n; teams maps a
        /// player to a pair index.
        /// </summary>
        public readonly Dictionary<int, int> grants = new Dictionary<int, int>(), pending = new Dictionary<int, int>(), teams = new Dictionary<int, int>();
        public readonly HashSet<int> pausedLinks = new HashSet<int>();
        public readonly Dictionary<int, bool> shields = new Dictionary<int, bool>();
        public readonly Dictionary<int, float> energy = new Dictionary<int, float>();
        /// <summary>
        /// Both are keyed by the string "player:ability", so cooldowns and use counts are tracked
        /// per player and ability.
        /// </summary>
        readonly Dictionary<string, double> lastAbility = new Dictionary<string, double>();
        readonly Dictionary<string, int> used = new Dictionary<string, int>();
        /// <summary>
        /// -1 means nobody holds the potato.
        /// </summary>
        public int Carrier = -1;

        public bool IsImmune(int player) { return RoundActive && activeImmunity.Contains(player); }
        public int[] ImmunePlayers() { return activeImmunity.OrderBy(x => x).ToArray(); }
        public void SynchronizeImmunity(int[] ids) { activeImmunity.Clear(); if (ids != null) foreach (int id in ids) if (id >= 0) activeImmunity.Add(id); }
        public void QueueImmunity(int id) { if (id >= 0) pendingImmunity.Add(id); }
        /// <summary>
        /// True only for cards 2 to 9 inclusive, and only when all three flags are set.
        /// </summary>
        public static bool CompleteModifier(int card, bool owner, bool selected, bool placing) { return card >= 2 && card <= 9 && owner && selected && placing; }
        public static int DraftCatalogIndex(int slot, int[] draft, int catalogSize) {
            // Returns -1 for a null draft, a slot out of range, or an entry outside
            // 0..catalogSize-1.
            if (draft == null || slot < 0 || slot >= draft.Length || draft[slot] < 0 || draft[slot] >= catalogSize) return -1;
            return draft[slot];
        }
        /// <summary>
        /// Never turns persistence on unless peas are already persistent or active, and a false
        /// match clears it.
        /// </summary>
        public void ConfigurePeasLifetime(bool match) { PersistentPeas = match && (PersistentPeas || ExplosivePeas); }

        /// <summary>
        /// Cards 9, 2, 6 and 8 raise global pending flags, 7 queues immunity, and any other card
        /// sets its bit in the player's pending mask; e.g. player 3 queuing cards 4 and 5 gets 16 |
        /// 32 = 48.
        /// </summary>
        public void Queue(int player, int card) {
            if (card == 9) PendingPeas = true;
            else if (card == 2) PendingMagnetic = true;
            else if (card == 6) PendingTeams = true;
            else if (card == 7) QueueImmunity(player);
            else if (card == 8) PendingRoles = true;
            else { int value; pending.TryGetValue(player, out value); pending[player] = value | (1 << card); }
        }
        /// <summary>
        /// Steps run in order: departed players are dropped first so their queued effects are lost,
        /// peas are resolved before PendingPeas is cleared, and roles are assigned before shields
        /// are set from them.
        /// </summary>
        public void Begin(int[] players, bool reshuffle, int seed, bool peasMatch = true) {
            // Removes every tracked id absent from players, across roles, teams and pending.
            foreach (int id in roles.Keys.Concat(teams.Keys).Concat(pending.Keys).Distinct().Where(id => !players.Contains(id)).ToArray()) Remove(id);
            // With peasMatch true, peas queued once stay active in later rounds; with false they
            // last only the round they were queued for.
            PersistentPeas = peasMatch && (PersistentPeas || PendingPeas);
            ExplosivePeas = PersistentPeas || PendingPeas;
            PendingPeas = false;
            activeImmunity.Clear(); foreach (int id in pendingImmunity) if (players.Contains(id)) activeImmunity.Add(id);
            pendingImmunity.Clear();
            Epoch++; RoundActive = true; PotatoTriggered = false; Carrier = -1; LastPass = -100;
            Magnetic = PendingMagnetic; PendingMagnetic = false;
            // Roles are OR-ed in, so once enabled they stay on until Reset, while magnetic and
            // teams apply only to rounds they were queued for.
            RolesEnabled |= PendingRoles;
            TeamsEnabled = PendingTeams;
            teams.Clear();
            pausedLinks.Clear();
            SabotageEnabled = false;
            PendingRoles = PendingTeams = PendingSabotage = false;
            // Queued per-player cards become this round's grants and the queue empties, so each
            // card lasts one round.
            grants.Clear(); foreach (var item in pending) grants[item.Key] = item.Value; pending.Clear();
            lastAbility.Clear(); used.Clear(); energy.Clear(); shields.Clear();
            // A reshuffle or empty table gives everyone a fresh assignment; otherwise only
            // newcomers get a role, chosen from roles nobody holds, or any role once all are
            // taken.
            if (RolesEnabled && (reshuffle || roles.Count == 0)) { var assigned = AssignRoles(players, roles, new System.Random(seed)); roles.Clear(); foreach (var item in assigned) roles[item.Key] = item.Value; }
            else if (RolesEnabled) { var random = new System.Random(seed); foreach (int id in players.Where(id => !roles.ContainsKey(id))) { var available = Enum.GetValues(typeof(Role)).Cast<Role>().Where(role => !roles.Values.Contains(role)).ToArray(); roles[id] = available.Length > 0 ? available[random.Next(available.Length)] : (Role)Enum.GetValues(typeof(Role)).GetValue(random.Next(Enum.GetValues(typeof(Role)).Length)); } }
            // teams was just cleared, so this runs whenever teams are on and players is non-empty.
            // Each player's sort key comes from a Random seeded with seed + p*31, so the same seed
            // gives the same pairs; five players get pair indexes 0,0,1,1,2, leaving the last
            // alone.
            if (TeamsEnabled && players.Any(p => !teams.ContainsKey(p))) { teams.Clear(); var shuffled = players.OrderBy(p => new System.Random(seed + p * 31).Next()).ToArray(); for (int i = 0; i < shuffled.Length; i++) teams[shuffled[i]] = i / 2; }
            // Medics start shielded and every player starts at the full 100 energy.
            foreach (int id in players) { shields[id] = HasRole(id, Role.Medic); energy[id] = 100f; }
        }
        /// <summary>
        /// Roles are shuffled and dealt round-robin, so roles repeat when players outnumber them.
        /// Up to 100 shuffles are tried for one where no player keeps their previous role; if none
        /// succeeds the last attempt is returned.
        /// </summary>
        public static Dictionary<int, Role> AssignRoles(int[] players, IDictionary<int, Role> previous, System.Random random) {
            var result = new Dictionary<int, Role>();
            var source = Enum.GetValues(typeof(Role)).Cast<Role>().ToList();
            for (int attempt = 0; attempt < 100; attempt++) {
                result.Clear();
                var shuffled = source.OrderBy(x => random.Next()).ToArray();
                for (int i = 0; i < players.Length; i++) result[players[i]] = shuffled[i % shuffled.Length];
                if (players.All(p => !previous.ContainsKey(p) || previous[p] != result[p])) return result;
            }
            return result;
        }
        /// <summary>
        /// An immune player counts as having no role.
        /// </summary>
        public bool HasRole(int player, Role role) { Role found; return !IsImmune(player) && RolesEnabled && roles.TryGetValue(player, out found) && found == role; }
        public bool Has(int player, int card) { int value; return RoundActive && !IsImmune(player) && grants.TryGetValue(player, out value) && (value & (1 << card)) != 0; }
        /// <summary>
        /// Only the first claim in a round succeeds; it starts the fuse and later claims fail until
        /// Begin resets PotatoTriggered.
        /// </summary>
        public bool Claim(int player, double now, double fuse) {
            if (!RoundActive || PotatoTriggered || IsImmune(player) || player < 0 || !Finite(now) || !Finite(fuse) || fuse <= 0) return false;
            PotatoTriggered = true; Carrier = player; FuseEnd = now + fuse; LastPass = now; return true;
        }
        public bool Pass(int player, double now, double lockout) {
            // A pass fails before lockout seconds since the last claim or pass, or once the fuse
            // has run out; e.g. LastPass=10 and lockout=1 rejects 10.5 and allows 11 if it is
            // before FuseEnd.
            if (!RoundActive || Carrier < 0 || IsImmune(player) || player < 0 || player == Carrier || !Finite(now) || !Finite(lockout) || lockout < 0 || now - LastPass < lockout || now >= FuseEnd) return false;
            Carrier = player; LastPass = now; return true;
        }
        public bool Spend(int player, float cost) { float current; if (!RoundActive || !Finite(cost) || !energy.TryGetValue(player, out current) || cost < 0 || current < cost) return false; energy[player] = current - cost; return true; }
        /// <summary>
        /// Energy stays in 0..100, and players without an energy entry are ignored.
        /// </summary>
        public void Recharge(int player, float amount) { if (!RoundActive || !Finite(amount) || amount < 0) return; float current; if (energy.TryGetValue(player, out current)) energy[player] = Math.Max(0, Math.Min(100, current + amount)); }
        /// <summary>
        /// The cooldown runs from the last successful use and allowance 0 means unlimited; with
        /// cooldown 8 a use at 5 blocks until 13, and allowance 2 refuses the third success.
        /// </summary>
        public bool Ability(int player, string ability, double now, double cooldown, int allowance) {
            if (!RoundActive || !Finite(now) || !Finite(cooldown) || cooldown < 0 || allowance < 0) return false;
            string key = player + ":" + ability; double last; int count; used.TryGetValue(key, out count);
            if ((lastAbility.TryGetValue(key, out last) && now < last + cooldown) || (allowance > 0 && count >= allowance)) return false;
            lastAbility[key] = now; used[key] = count + 1; return true;
        }
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Returns true only for the hit that breaks a standing shield.
        /// </summary>
        public bool BreakShield(int player) { bool shielded; if (!RoundActive || !shields.TryGetValue(player, out shielded) || !shielded) return false; shields[player] = false; return true; }
        /// <summary>
        /// Both players must share a pair index whose link is not paused, and neither may be
        /// immune.
        /// </summary>
        public bool CanTether(int a, int b) { int pairA, pairB; return RoundActive && TeamsEnabled && !IsImmune(a) && !IsImmune(b) && a != b && teams.TryGetValue(a, out pairA) && teams.TryGetValue(b, out pairB) && pairA == pairB && !pausedLinks.Contains(pairA); }
        /// <summary>
        /// Removes both members of the pair and clears its pause.
        /// </summary>
        public void BreakPair(int pair) { foreach (int id in teams.Where(x => x.Value == pair).Select(x => x.Key).ToArray()) teams.Remove(id); pausedLinks.Remove(pair); }
        /// <summary>
        /// Ends the round but keeps roles, grants, energy and queued effects; Reset below clears
        /// all of them.
        /// </summary>
        public void End() { activeImmunity.Clear(); ExplosivePeas = false; pausedLinks.Clear(); RoundActive = false; Carrier = -1; shields.Clear(); TeamsEnabled = false; teams.Clear(); }
        public void Reset() { pendingImmunity.Clear(); activeImmunity.Clear(); ExplosivePeas = PendingPeas = PersistentPeas = false; End(); roles.Clear(); grants.Clear(); pending.Clear(); teams.Clear(); energy.Clear(); lastAbility.Clear(); used.Clear(); RolesEnabled = TeamsEnabled = SabotageEnabled = Magnetic = PendingRoles = PendingTeams = PendingSabotage = PendingMagnetic = false; }
        /// <summary>
        /// Drops the player from every per-player table and frees the potato if they carried it.
        /// </summary>
        public void Remove(int player) { pendingImmunity.Remove(player); activeImmunity.Remove(player); roles.Remove(player); grants.Remove(player); pending.Remove(player); teams.Remove(player); shields.Remove(player); energy.Remove(player); if (Carrier == player) Carrier = -1; }
    }

    public sealed class ChaosOption { public string key,title; public int value,defaultValue,min,max,step; public ConfigEntry<int> config; }
    sealed class ChaosSettings {
        internal readonly List<ChaosOption> options = new List<ChaosOption>();
        /// <summary>
        /// The order of these calls fixes each option's position in the arrays used by Values and
        /// Apply.
        /// </summary>
        internal ChaosSettings(ConfigFile file){ Add(file,"Fuse","Hot Potato fuse (seconds)",20,3,120); Add(file,"PassLockout","Bomb transfer lockout (tenths)",10,1,50); Add(file,"MagnetRange","Magnetic range (metres)",12,2,40); Add(file,"MagnetStrength","Magnetic sideways strength",24,1,80); Add(file,"SideCap","Magnetic sideways speed cap",14,2,40); Add(file,"AbilityCooldown","Role ability cooldown (seconds)",8,0,60); Add(file,"AbilityCharges","Role uses per round (0 unlimited)",0,0,100); Add(file,"MomentumCooldown","Momentum card cooldown (seconds)",8,0,60); Add(file,"MomentumCharges","Momentum card uses (0 unlimited)",0,0,100); Add(file,"StealPercent","Momentum stolen (percent)",40,5,80,5); Add(file,"StealRange","Momentum theft range",8,2,30); Add(file,"CamoDuration","Camouflage duration (seconds)",4,1,15); Add(file,"MedicGrace","Medic invulnerability (tenths)",5,1,30); Add(file,"FragileImpact","Fragile closing speed threshold",10,2,40); Add(file,"ShuffleRoles","Roles: 1 each round / 0 each game",1,0,1); Add(file,"EchoDelay","Echo delay (seconds)",3,1,8); Add(file,"TrailAge","Tron trail lifetime (seconds)",10,2,30); Add(file,"TrailLength","Tron trail max length (metres)",80,10,200,10); Add(file,"TetherDeathMode","Linked drivers: on death",0,0,1); Add(file,"TetherLength","Linked-driver tether slack (metres)",8,2,20); Add(file,"TetherStrength","Linked-driver tether strength",8,1,30); Add(file,"GateDashTime","Gate unlimited-dash duration",8,1,30); Add(file,"PeaRadius","Explosive pea blast radius (metres)",2,1,20); Add(file,"PeaKnockback","Explosive peas: explosion force",30,0,100); Add(file,"PeaDeathOnImpact","Explosive peas: death on impact",0,0,1); Add(file,"PeaMatch","Explosive peas: duration",1,0,1); Add(file,"PeaAOE","Explosive peas: area of effect",1,0,1); Add(file,"StuntmanMultiplier","Stuntman speed multiplier",3,2,8); Add(file,"StuntmanDuration","Stuntman boost duration (seconds)",4,1,15); Add(file,"DraftCard","Guaranteed test card in next draft",0,0,10);}
        /// <summary>
        /// Each option is bound under "Host Rules" with its default and its min..max range.
        /// </summary>
        void Add(ConfigFile file,string key,string title,int value,int min,int max,int step=1){options.Add(new ChaosOption{key=key,title=title,value=value,defaultValue=value,min=min,max=max,step=step,config=file.Bind("Host Rules",key,value,new ConfigDescription(title,new AcceptableValueRange<int>(min,max)))});}
        /// <summary>
        /// The key must be a registered one; Find returns null otherwise and reading value throws.
        /// </summary>
        internal int this[string key] { get { return options.Find(x=>x.key==key).value; } }
        /// <summary>
        /// Copies the config values into the in-memory values that the indexer and Values read.
        /// </summary>
        internal void Reload() { foreach(var option in options) option.value=option.config.Value; }
        internal int[] Values(){return options.ConvertAll(x=>x.value).ToArray();}
        /// <summary>
        /// Arrays of the wrong length are ignored and each value is clamped to its range; step is
        /// not enforced.
        /// </summary>
        internal void Apply(int[] values){ if(values==null||values.Length!=options.Count) return; for(int i=0;i<values.Length;i++) options[i].value=Math.Max(options[i].min,Math.Min(options[i].max,values[i])); }
    }

    /// <summary>
    /// Destroys the materials and textures put in these lists when its GameObject is destroyed.
    /// </summary>
    public sealed class ChaosMaterials : MonoBehaviour {
        internal readonly List<Material> owned=new List<Material>();
        internal readonly List<Texture> textures=new List<Texture>();
        void OnDestroy(){ foreach(Material material in owned) if(material) Destroy(material); foreach(Texture texture in textures) if(texture) Destroy(texture); }
    }
}
