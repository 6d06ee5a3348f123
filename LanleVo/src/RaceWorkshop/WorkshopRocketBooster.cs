/*
 * Mounts a cartoon rocket on each eligible racer's roof and runs a separate timed thruster mode.
 * For the rocket, the owner's horn press fires it locally with a predicted cooldown and a forward
 * velocity kick, then asks the host to confirm. Other clients show the flame through
 * OnRemoteIgnition, and FixedUpdate adds steering thrust while the burn lasts. Budget Thrusters
 * are armed per rules epoch and started by horn requests that the host answers through
 * BudgetIgnite. Each player's token then drives smoke in Update and random kicks in FixedUpdate
 * until it expires or the player dies, when the rocket pops and its smoke is left in world space
 * to fade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Game;
using Player;
using CyvoLio.Expanded;
namespace LanleVo.RaceWorkshop{public sealed class WorkshopRocketBooster:MonoBehaviour{sealed class RocketView{internal SphereCarController car;internal GameObject root;internal Transform swivel,flameCore,flameOuter,smoke;internal float until,angle;}
/// <summary>
/// Native particle emitter cloned onto a nozzle; emitter and systems stay null when no source was
/// found, leaving only the sphere puffs.
/// </summary>
sealed class BudgetSmokeView{internal GameObject emitter;internal ParticleSystem[] systems;internal float nextFallbackPuff;}
/// <summary>
/// A fallback sphere puff; its drift is a world-space velocity applied per unscaled frame.
/// </summary>
sealed class SmokePuff{internal GameObject obj;internal float born,lifetime,size;internal Vector3 drift;}
/// <summary>
/// A detached emitter whose particles keep fading until destroyAt.
/// </summary>
sealed class RetiredSmoke{internal GameObject emitter;internal float destroyAt;}
/// <summary>
/// Taken from the same GameObject in Awake; most members return early when it is missing.
/// </summary>
WorkshopPlugin plugin;
/// <summary>
/// Roof rockets keyed by player index, rebuilt whenever the stored car no longer matches the
/// player's controller.
/// </summary>
readonly Dictionary<int,RocketView>views=new Dictionary<int,RocketView>();
/// <summary>
/// Budget rocket models, kept apart from views so both rockets can exist on one car.
/// </summary>
readonly Dictionary<int,RocketView>budgetViews=new Dictionary<int,RocketView>();
readonly Dictionary<int,BudgetSmokeView>budgetSmoke=new Dictionary<int,BudgetSmokeView>();
readonly List<SmokePuff>budgetPuffs=new List<SmokePuff>();
readonly List<RetiredSmoke>retiredSmoke=new List<RetiredSmoke>();
// Budget Thrusters is sequenced from each player's existing horn input.  The
// host owns the actual ignition and death state, but the renderable emitter is
// local to the driver's physics body and visibly advances with that body while
// (and briefly after) the retained smoke particles fade in world space.
readonly Dictionary<int,float>budgetFiring=new Dictionary<int,float>();
/// <summary>
/// Unscaled time of each player's last ignite request, used to send at most one request per 0.65 s.
/// </summary>
readonly Dictionary<int,float>budgetRequests=new Dictionary<int,float>();
/// <summary>
/// Unscaled time of each burning player's next random kick.
/// </summary>
readonly Dictionary<int,float>budgetNextBoost=new Dictionary<int,float>();
/// <summary>
/// Replaced by BudgetThrusters, which clamps it to 1–30 seconds.
/// </summary>
float budgetDuration=18f;
/// <summary>
/// -1 means no armed epoch; BudgetArmed only holds while this equals the current rules epoch.
/// </summary>
int budgetEpoch=-1;
bool budgetArmed;
/// <summary>
/// Locally predicted cooldown end per player, in unscaled time.
/// </summary>
readonly Dictionary<int,float>nextLocal=new Dictionary<int,float>();
/// <summary>
/// Players whose horn is down, so holding the horn fires only once until it is released.
/// </summary>
readonly HashSet<int>hornHeld=new HashSet<int>();
/// <summary>
/// Reused every frame to collect view keys not claimed by an eligible player.
/// </summary>
readonly List<int>cleanup=new List<int>();
int observedEpoch=-1;
/// <summary>
/// Shared by every fallback puff, created lazily and destroyed only when lingering smoke is
/// cleared.
/// </summary>
Material budgetPuffMaterial;
const float Kick=13f;
/// <summary>
/// The setting is scaled by 0.1, so a value of 15 gives a 1.5 s burn in scaled time.
/// </summary>
float Burn=>plugin.Settings["RocketBurn"]*.1f;
float Cooldown=>plugin.Settings["RocketCooldown"];
float Swivel=>plugin.Settings["RocketSwivel"];
float Thrust=>plugin.Settings["RocketThrust"];
/// <summary>
/// A new rules epoch disarms this at once even before EndBudget runs; UpdateBudget then tears the
/// leftover state down.
/// </summary>
internal bool BudgetArmed=>budgetArmed&&plugin&&plugin.Rules.active&&plugin.Racing&&budgetEpoch==plugin.Rules.epoch;
internal float BudgetDuration=>budgetDuration;
/// <summary>
/// Pairs each burning player with seconds left, for example an end of 110 at time 104 gives 6.
/// </summary>
internal KeyValuePair<int,float>[]BudgetActivePlayers()=>budgetFiring.Where(x=>x.Value>Time.unscaledTime).Select(x=>new KeyValuePair<int,float>(x.Key,x.Value-Time.unscaledTime)).ToArray();
/// <summary>
/// Includes players marked -1 on death, since a negative end time is never in the future.
/// </summary>
internal int[]BudgetSpentPlayers()=>budgetFiring.Where(x=>x.Value<=Time.unscaledTime).Select(x=>x.Key).ToArray();
// Death makes the exhaust permanently inert; a rocket that was still burning pops.
internal void BudgetMarkSpent(int id){if(!BudgetArmed)return;float endAt;bool ignited=budgetFiring.TryGetValue(id,out endAt);if(ignited&&endAt<0f)return;bool triggered=ignited&&endAt>Time.unscaledTime;bool fadingOnly=budgetViews.ContainsKey(id);FinishBudgetRocket(id,triggered);if(triggered&&!fadingOnly){var pd=WorkshopPlugin.Player(id);if(pd&&pd.controller&&pd.controller.car)BudgetThrusterPop.Spawn(pd.controller.car.position+Vector3.up);}
// Keeping the -1 entry instead of removing it makes ContainsKey block any later ignition this
// arming.
budgetFiring[id]=-1f;budgetRequests.Remove(id);budgetNextBoost.Remove(id);Debug.Log("[Expanded] Budget Thrusters spent on death: player="+id+" ignited="+ignited);}
/// <summary>
/// Only the owning client reports a death; it marks the player spent locally before asking the host
/// to spread it.
/// </summary>
internal void BudgetPlayerDied(Player.PlayerData player){if(!BudgetArmed||!player||!player.IsOwner)return;int id=player.playerIndex.Value;BudgetMarkSpent(id);plugin.Request(new WorkshopPacket{kind="budgetdeath",player=id});}
/// <summary>
/// Arming in a new epoch first discards the old epoch's rockets without popping them.
/// </summary>
internal void BudgetThrusters(float duration){if(!plugin||!plugin.Racing||!plugin.Rules.active)return;if(budgetEpoch!=plugin.Rules.epoch)EndBudget(false);budgetEpoch=plugin.Rules.epoch;budgetDuration=Mathf.Clamp(duration,1f,30f);budgetArmed=true;}
/// <summary>
/// Each player can ignite once per arming, since any entry in budgetFiring, running, expired or -1,
/// blocks this.
/// </summary>
internal bool BudgetCanIgnite(Player.PlayerData player)=>BudgetArmed&&player&&!player.isDead.Value&&!player.finishedRace.Value&&player.controller&&player.controller.car&&!budgetFiring.ContainsKey(player.playerIndex.Value);
/// <summary>
/// Rejects durations outside (0, 30] and repeat ignitions, and clears the pending request so the
/// horn stops resending. The first kick lands 0.7–1.8 s after ignition.
/// </summary>
internal void BudgetIgnite(int id,float duration){if(!BudgetArmed||duration<=0f||duration>30f||budgetFiring.ContainsKey(id))return;budgetFiring[id]=Time.unscaledTime+duration;budgetNextBoost[id]=Time.unscaledTime+UnityEngine.Random.Range(.7f,1.8f);budgetRequests.Remove(id);Debug.Log("[Expanded] Budget Thrusters ignited: player="+id+" duration="+duration);}
void Awake(){plugin=GetComponent<WorkshopPlugin>();}
/// <summary>
/// Rocket eligibility; ModifierImmunity can suppress it per player.
/// </summary>
bool Eligible(Player.PlayerData player)=>plugin&&player&&plugin.Rules.CanRocket(player.playerIndex.Value)&&plugin.Racing&&!player.isDead.Value&&!player.finishedRace.Value&&player.controller&&player.controller.car&&player.controller.sphereRigidbody&&!ModifierImmunity.IsSuppressed(player);
/// <summary>
/// Release only clears the held latch; nothing fires on release.
/// </summary>
internal void Horn(SphereCarController car,bool pressed){if(!car||!car.player||!car.player.IsOwner)return;int id=car.player.playerIndex.Value;if(!pressed){hornHeld.Remove(id);return;}
 // Budget Thrusters take priority over the rarer horizontal rocket.  A fresh,
 // deliberate horn press is turned into at most one request per request-window.
 if(BudgetCanIgnite(car.player)){hornHeld.Add(id);float sent;if(!budgetRequests.TryGetValue(id,out sent)||Time.unscaledTime-sent>.65f){budgetRequests[id]=Time.unscaledTime;plugin.Request(new WorkshopPacket{kind="budgetignite",player=id});}return;}
 // Returning after the budget branch even when the request is throttled keeps a budget-ready
 // player from firing the roof rocket. hornHeld.Add fails while the horn is still down, which
 // blocks auto-repeat.
 if(!hornHeld.Add(id)||!Eligible(car.player))return;if(nextLocal.TryGetValue(id,out float next)&&Time.unscaledTime<next)return;
 // The owner fires at once and starts its own cooldown before the host replies, then sends the
 // ignition request.
 nextLocal[id]=Time.unscaledTime+Cooldown;Ignite(id,car);plugin.Request(new WorkshopPacket{kind="rocketignite",player=id});}
/// <summary>
/// Host-side check; Rules.Ready applies the shared cooldown for the "rocket" action using
/// WorkshopPlugin.Now.
/// </summary>
internal bool HostAccept(Player.PlayerData player)=>plugin.Host&&Eligible(player)&&plugin.Rules.Ready(player.playerIndex.Value,"rocket",WorkshopPlugin.Now,Cooldown);
/// <summary>
/// The owner is skipped because it already ignited locally in Horn.
/// </summary>
internal void OnRemoteIgnition(int id){var player=WorkshopPlugin.Player(id);if(!player||player.IsOwner||!Eligible(player))return;Ignite(id,player.controller);}
/// <summary>
/// Refiring extends the burn to Time.time plus Burn instead of stacking it. The view is rebuilt if
/// the car changed or its root was destroyed.
/// </summary>
void Ignite(int id,SphereCarController car){if(!views.TryGetValue(id,out var v)||v.car!=car||!v.root){if(v!=null&&v.root)Destroy(v.root);v=Build(car);views[id]=v;}v.until=Time.time+Burn;
 // The owner applies the real velocity impulse; the visuals are shown on every client.
 if(car.player&&car.player.IsOwner)car.sphereRigidbody.AddForce(car.car.forward*Kick,ForceMode.VelocityChange);}
/// <summary>
/// Without a game manager or player list every view and all budget state is cleared.
/// </summary>
void Update(){if(!plugin||!GameManager.instance||GameManager.Players==null){ClearViews();return;}
 // A new rules epoch forgets predicted cooldowns and held horns, so a press carried over from the
 // previous round cannot stay latched.
 if(observedEpoch!=plugin.Rules.epoch){observedEpoch=plugin.Rules.epoch;nextLocal.Clear();hornHeld.Clear();}
 UpdateBudget();
 // Every existing view starts as a cleanup candidate and eligible players remove themselves below.
 cleanup.Clear();foreach(var k in views.Keys)cleanup.Add(k);
 foreach(var player in GameManager.Players){if(!Eligible(player))continue;int id=player.playerIndex.Value;cleanup.Remove(id);
  if(!views.TryGetValue(id,out var v)||v.car!=player.controller||!v.root){if(v!=null&&v.root)Destroy(v.root);v=Build(player.controller);views[id]=v;}
  // The shake is two weighted sines, so it stays within ±1, and an id-based phase keeps cars out
  // of sync.
  bool firing=Mathf.Max(0f,v.until-Time.time)>0f;float shake=Mathf.Sin(Time.time*21f+id*2.37f)*.7f+Mathf.Sin(Time.time*13.7f+id*1.17f)*.3f;
  // While firing the swivel heads toward up to ±Swivel degrees, and when idle it drifts ±3
  // degrees. Kick doubles as the smoothing rate, so at 60 fps each frame moves about 0.22 of the
  // way.
  float target=firing?Swivel*shake:Mathf.Sin(Time.time*1.7f+id)*3f;v.angle=Mathf.Lerp(v.angle,target,Mathf.Clamp01(Time.deltaTime*Kick));
  v.swivel.localRotation=Quaternion.Euler(firing?Mathf.Sin(Time.time*33f)*5f:0f,v.angle,firing?Mathf.Sin(Time.time*27f)*7f:0f);
  v.flameCore.gameObject.SetActive(firing);v.flameOuter.gameObject.SetActive(firing);v.smoke.gameObject.SetActive(firing);
  // Flames pulse 17% around their base length.
  if(firing){float stutter=1f+.17f*Mathf.Sin(Time.time*38f+id);v.flameCore.localScale=new Vector3(.36f,1f*stutter,.36f);v.flameOuter.localScale=new Vector3(.57f,.78f*stutter,.57f);v.smoke.localScale=Vector3.one*(.45f+.15f*Mathf.Sin(Time.time*16f));}}
 // Views of players who left, died or became ineligible are destroyed along with their horn latch
 // and cooldown.
 foreach(var id in cleanup){if(views.TryGetValue(id,out var v)){if(v.root)Destroy(v.root);views.Remove(id);}hornHeld.Remove(id);nextLocal.Remove(id);}}

// Host-authorized firework: each armed, living racer carries a rocket that
// sputters smoke while its ignition token is still running.
void UpdateBudget(){UpdateSmokePuffs();if(!BudgetArmed||GameManager.Players==null){if(budgetArmed||budgetViews.Count>0||budgetSmoke.Count>0)EndBudget(true);return;}
// A dead player, or one with no lives left, is marked spent, which BudgetMarkSpent ignores after
// the first time.
var active=new HashSet<int>();foreach(var player in GameManager.Players){if(!player)continue;int id=player.playerIndex.Value;if(player.isDead.Value||player.lifeCount.Value<=0){BudgetMarkSpent(id);continue;}
 // Finished or car-less players are skipped; the cleanup after the loop finishes their rockets.
 if(!player.controller||!player.controller.car||player.finishedRace.Value)continue;bool hadToken=budgetFiring.TryGetValue(id,out float endAt);bool firing=hadToken&&Time.unscaledTime<endAt;
 // An expired token pops the rocket once; on later frames the view is already gone, so nothing
 // repeats.
 if(hadToken&&!firing){FinishBudgetRocket(id,true);continue;}
 // Armed players get an idle rocket with its flames hidden while they wait for the horn. A rebuilt
 // car retires the old smoke first.
 active.Add(id);if(!budgetViews.TryGetValue(id,out var v)||!v.root||v.car!=player.controller){if(v!=null&&v.root)Destroy(v.root);RetireBudgetSmoke(id);v=Build(player.controller);v.root.name="Budget Thrusters (awaiting horn)";budgetViews[id]=v;v.flameCore.gameObject.SetActive(false);v.flameOuter.gameObject.SetActive(false);v.smoke.gameObject.SetActive(false);}
 if(firing){v.root.name="Budget Thrusters (sputtering)";
  // Slow, unsynced wobble on all three axes while sputtering.
  float failure=Time.unscaledTime;v.swivel.localRotation=Quaternion.Euler(Mathf.Sin(failure*5.1f+id)*3f,Mathf.Sin(failure*3.7f+id)*9f,Mathf.Sin(failure*4.2f+id)*4f);
  if(!budgetSmoke.TryGetValue(id,out var smoke)){smoke=CreateBudgetSmoke(v.swivel);budgetSmoke[id]=smoke;}
  // Emission switches between 65 and 15 per second on a roughly one-second sine, staying high
  // about two thirds of the time because the threshold sits at -0.48.
  if(smoke.systems!=null){foreach(var particle in smoke.systems)if(particle){var em=particle.emission;em.rateOverTime=Mathf.Sin(failure*6.2f+id*1.3f)>-.48f?65f:15f;}}
  // Three sphere puffs every 0.13–0.18 s; they are spawned whether or not native smoke was found.
  if(failure>=smoke.nextFallbackPuff){smoke.nextFallbackPuff=failure+UnityEngine.Random.Range(.13f,.18f);for(int puff=0;puff<3;puff++)SpawnBudgetPuff(v.swivel);}
 }}
 // Rockets of players no longer active are finished, popping only if the player ever had a token.
 foreach(var id in budgetViews.Keys.ToArray())if(!active.Contains(id))FinishBudgetRocket(id,budgetFiring.ContainsKey(id));}

// The native particle system remains a child of the nozzle while it burns.  On
// retirement it is reparented to world space and stopped, while its
// already-spawned particles remain until the emitter is destroyed.
void RetireBudgetSmoke(int id){if(!budgetSmoke.TryGetValue(id,out var smoke))return;budgetSmoke.Remove(id);if(!smoke.emitter)return;
// Detaching keeps the emitter's world pose; UpdateSmokePuffs destroys it 7 s later.
smoke.emitter.transform.SetParent(null,true);if(smoke.systems!=null)foreach(var particle in smoke.systems)if(particle){var em=particle.emission;em.rateOverTime=0f;particle.Stop();}retiredSmoke.Add(new RetiredSmoke{emitter=smoke.emitter,destroyAt=Time.unscaledTime+7f});}
/// <summary>
/// The pop spawns at the nozzle pivot only when asked and the swivel still exists; the smoke is
/// retired either way.
/// </summary>
void FinishBudgetRocket(int id,bool triggered){if(budgetViews.TryGetValue(id,out var view)){if(triggered&&view!=null&&view.swivel)BudgetThrusterPop.Spawn(view.swivel.position);if(view!=null&&view.root)Destroy(view.root);budgetViews.Remove(id);}RetireBudgetSmoke(id);budgetNextBoost.Remove(id);}
/// <summary>
/// Resetting budgetEpoch to -1 keeps BudgetArmed false until BudgetThrusters arms again.
/// </summary>
void EndBudget(bool explodeTriggered){foreach(var id in budgetViews.Keys.ToArray())FinishBudgetRocket(id,explodeTriggered&&budgetFiring.ContainsKey(id));foreach(var id in budgetSmoke.Keys.ToArray())RetireBudgetSmoke(id);budgetFiring.Clear();budgetRequests.Clear();budgetNextBoost.Clear();budgetArmed=false;budgetEpoch=-1;}
// Reflection keeps the particle setup robust if a future game build changes a
// particle module type.
static void SetParticleProperty(object module,string name,object value){if(module==null)return;try{var p=module.GetType().GetProperty(name);if(p!=null&&p.CanWrite)p.SetValue(module,value,null);}catch(Exception){}}
/// <summary>
/// The enum value is parsed from its name against the property's own enum type.
/// </summary>
static void SetParticleEnum(object module,string name,string value){if(module==null)return;try{var p=module.GetType().GetProperty(name);if(p!=null&&p.CanWrite)p.SetValue(module,Enum.Parse(p.PropertyType,value),null);}catch(Exception){}}
/// <summary>
/// Tries a constructor taking min and max, then falls back to one taking only max.
/// </summary>
static void SetParticleCurve(object module,string name,float min,float max){if(module==null)return;try{var p=module.GetType().GetProperty(name);if(p==null||!p.CanWrite)return;object value;try{value=Activator.CreateInstance(p.PropertyType,min,max);}catch{value=Activator.CreateInstance(p.PropertyType,max);}p.SetValue(module,value,null);}catch(Exception){}}
/// <summary>
/// Builds the property's type from a single Color argument.
/// </summary>
static void SetParticleColor(object module,string name,Color value){if(module==null)return;try{var p=module.GetType().GetProperty(name);if(p!=null&&p.CanWrite)p.SetValue(module,Activator.CreateInstance(p.PropertyType,value),null);}catch(Exception){}}
/// <summary>
/// A material counts as textured if its main texture or one of the listed texture properties is
/// set.
/// </summary>
static bool HasSmokeTexture(Material material){if(!material)return false;if(material.mainTexture)return true;foreach(var property in new[]{"_BaseMap","_MainTex","_BaseColorMap","_ParticleTexture"})if(material.HasProperty(property)&&material.GetTexture(property))return true;return false;}
// Borrow the Stinky Sock obstacle's textured smoke particles, tinted gray and
// stripped of scripts, colliders, bodies, audio and non-particle renderers so
// they cannot change race state independently.
static BudgetSmokeView CreateBudgetSmoke(Transform nozzle){var smoke=new BudgetSmokeView();smoke.nextFallbackPuff=Time.unscaledTime;try{var manager=Obstacles.ObstacleManager.instance;if(manager){var source=(manager.allowedObstacleDescriptions??new Obstacles.ObstacleDescription[0]).Concat(manager.hiddenObstacleDescriptions??new Obstacles.ObstacleDescription[0]).FirstOrDefault(d=>d&&d.prefab&&(((d.name??"").IndexOf("Stinky",StringComparison.OrdinalIgnoreCase)>=0&&(d.name??"").IndexOf("Sock",StringComparison.OrdinalIgnoreCase)>=0)||(d.prefab.name.IndexOf("Stinky",StringComparison.OrdinalIgnoreCase)>=0&&d.prefab.name.IndexOf("Sock",StringComparison.OrdinalIgnoreCase)>=0)));
 // The clone is made under an inactive staging object, so its scripts never activate before they
 // are removed. DestroyImmediate is used because the clone is activated later in this same call.
 // Textured renderers get gray-tinted material copies recorded on a WorkshopMaterials component;
 // renderers with no textured material are turned off.
 if(source){var textured=source.prefab.GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault(x=>x&&x.GetComponent<ParticleSystemRenderer>()&&HasSmokeTexture(x.GetComponent<ParticleSystemRenderer>().sharedMaterial));if(textured){var staging=new GameObject("Budget smoke staging");staging.SetActive(false);var clone=UnityEngine.Object.Instantiate(textured.gameObject,staging.transform);clone.name="Budget Thrusters native Stinky Sock smoke";foreach(var script in clone.GetComponentsInChildren<MonoBehaviour>(true)){if(script){script.enabled=false;UnityEngine.Object.DestroyImmediate(script);}}foreach(var collider in clone.GetComponentsInChildren<Collider>(true))UnityEngine.Object.DestroyImmediate(collider);foreach(var body in clone.GetComponentsInChildren<Rigidbody>(true))UnityEngine.Object.DestroyImmediate(body);foreach(var audio in clone.GetComponentsInChildren<AudioSource>(true))UnityEngine.Object.DestroyImmediate(audio);foreach(var renderer in clone.GetComponentsInChildren<Renderer>(true)){var particle=renderer as ParticleSystemRenderer;if(!particle)renderer.enabled=false;else{var mats=particle.sharedMaterials;if(!mats.Any(HasSmokeTexture)){particle.enabled=false;continue;}var owner=clone.GetComponent<WorkshopMaterials>();if(!owner)owner=clone.AddComponent<WorkshopMaterials>();var updated=new Material[mats.Length];for(int slot=0;slot<mats.Length;slot++){if(!mats[slot])continue;var tinted=new Material(mats[slot]);var graySmoke=new Color(.24f,.23f,.23f,.78f);if(tinted.HasProperty("_BaseColor"))tinted.SetColor("_BaseColor",graySmoke);if(tinted.HasProperty("_Color"))tinted.SetColor("_Color",graySmoke);updated[slot]=tinted;owner.owned.Add(tinted);}particle.sharedMaterials=updated;particle.enabled=true;}}
                // The emitter sits 1.45 behind the pivot and is turned 180 degrees to blow
                // backward.
                clone.transform.SetParent(nozzle,false);clone.transform.localPosition=new Vector3(0f,.2f,-1.45f);clone.transform.localRotation=Quaternion.Euler(0f,180f,0f);smoke.emitter=clone;smoke.systems=clone.GetComponentsInChildren<ParticleSystem>(true);
                // World simulation space lets the particles trail behind the moving car instead of
                // following it.
                foreach(var particleSystem in smoke.systems){SetParticleProperty(particleSystem.main,"loop",true);SetParticleEnum(particleSystem.main,"simulationSpace","World");SetParticleColor(particleSystem.main,"startColor",new Color(.85f,.85f,.85f,.8f));}clone.SetActive(true);UnityEngine.Object.Destroy(staging);foreach(var particleSystem in smoke.systems)if(particleSystem)particleSystem.Play();Debug.Log("[Expanded] Budget Thrusters: using native Stinky Sock smoke particles");return smoke;}}}
}catch(Exception){}Debug.Log("[Expanded] Budget Thrusters: Stinky Sock smoke unavailable; using rounded nuke-style cloud puffs");return smoke;}
// Fallback bursts are collider-free Unity spheres sharing one material; they
// grow, drift backward and rise gently before fading.
void SpawnBudgetPuff(Transform nozzle){if(!nozzle||budgetPuffs.Count>=750)return;if(!budgetPuffMaterial)budgetPuffMaterial=WorkshopVisual.Material(new Color(.16f,.16f,.17f,1f));var puff=GameObject.CreatePrimitive(PrimitiveType.Sphere);puff.name="Budget Thrusters thick soot cloud";var collider=puff.GetComponent<Collider>();if(collider){collider.enabled=false;Destroy(collider);}var renderer=puff.GetComponent<Renderer>();if(renderer)renderer.sharedMaterial=budgetPuffMaterial;
// World coordinates are fixed at spawn; the lateral (local X) spread is large
// enough to make the roostertail read clearly from inside the game camera.
puff.transform.position=nozzle.TransformPoint(new Vector3(UnityEngine.Random.Range(-2.15f,2.15f),UnityEngine.Random.Range(-.25f,.95f),UnityEngine.Random.Range(-3.2f,-1.55f)));puff.transform.rotation=UnityEngine.Random.rotation;
// Each puff lives 5–7 s and drifts backward, upward and sideways relative to the nozzle's
// direction at spawn.
budgetPuffs.Add(new SmokePuff{obj=puff,born=Time.unscaledTime,lifetime=UnityEngine.Random.Range(5f,7f),size=UnityEngine.Random.Range(2.7f,4.7f),drift=-nozzle.forward*UnityEngine.Random.Range(.35f,1.25f)+Vector3.up*UnityEngine.Random.Range(.12f,.48f)+nozzle.right*UnityEngine.Random.Range(-.75f,.75f)});}
void UpdateSmokePuffs(){float now=Time.unscaledTime;
 // Retired emitters are destroyed once their lingering particles have had time to fade.
 for(int index=retiredSmoke.Count-1;index>=0;index--){var retired=retiredSmoke[index];if(!retired.emitter||now>=retired.destroyAt){if(retired.emitter)Destroy(retired.emitter);retiredSmoke.RemoveAt(index);}}
 // Walking backward lets expired puffs be removed in place.
 for(int index=budgetPuffs.Count-1;index>=0;index--){var puff=budgetPuffs[index];if(!puff.obj||now-puff.born>=puff.lifetime){if(puff.obj)Destroy(puff.obj);budgetPuffs.RemoveAt(index);continue;}
  // Fade stays at 1 until the last 14% of the lifetime, then shrinks to 0. Growth rises from 0.5
  // to 1.8 over 2.4 s. A size-3 puff aged 1.2 s of 6 gives progress 0.2, fade 1 and growth 1.15,
  // so scale 3.45.
  float age=now-puff.born,progress=age/puff.lifetime,fade=Mathf.Clamp01((1f-progress)/.14f),growth=.5f+1.3f*Mathf.Clamp01(age/2.4f);
  puff.obj.transform.position+=puff.drift*Time.unscaledDeltaTime;puff.obj.transform.localScale=Vector3.one*puff.size*growth*fade;}
}
/// <summary>
/// Passing false keeps existing puffs and detached emitters fading; passing true destroys them and
/// the shared puff material.
/// </summary>
void ClearBudget(bool destroyLingering){EndBudget(false);if(!destroyLingering)return;foreach(var puff in budgetPuffs)if(puff.obj)Destroy(puff.obj);budgetPuffs.Clear();foreach(var retired in retiredSmoke)if(retired.emitter)Destroy(retired.emitter);retiredSmoke.Clear();if(budgetPuffMaterial){Destroy(budgetPuffMaterial);budgetPuffMaterial=null;}}
/// <summary>
/// Physics only runs for an active, racing rules state.
/// </summary>
void FixedUpdate(){if(!plugin||!plugin.Rules.active||!plugin.Racing||GameManager.Players==null)return;
 // Budget Thrusters give the owning driver random forward kicks while burning,
 // with the resulting speed capped at 80 m/s.
 if(BudgetArmed)foreach(var player in GameManager.Players)if(player&&budgetFiring.TryGetValue(player.playerIndex.Value,out float endAt)&&Time.unscaledTime<endAt&&player.IsOwner&&player.controller&&!player.isDead.Value&&!player.finishedRace.Value){
  // Only the owner pushes its own body; other clients just see the synced motion.
  var car=player.controller;var rb=car.sphereRigidbody;if(!rb||!car.car)continue;int id=player.playerIndex.Value;
  // Players with no scheduled kick get one 0.7–1.8 s out instead of an immediate push. Later kicks
  // add 6.5–9.5 m/s forward every 1.05–2.85 s, with speed capped at 80 m/s.
  if(!budgetNextBoost.TryGetValue(id,out float nextBoost)){budgetNextBoost[id]=Time.unscaledTime+UnityEngine.Random.Range(.7f,1.8f);}
  else if(Time.unscaledTime>=nextBoost){budgetNextBoost[id]=Time.unscaledTime+UnityEngine.Random.Range(1.05f,2.85f);rb.AddForce(car.car.forward*UnityEngine.Random.Range(6.5f,9.5f),ForceMode.VelocityChange);if(rb.velocity.sqrMagnitude>6400f)rb.velocity=Vector3.ClampMagnitude(rb.velocity,80f);}
 }
 // Rocket thrust is mass-independent acceleration along the car's forward turned by the swivel
 // angle, plus a sideways wobble up to 35% of Thrust. Speed is capped at 125 m/s, whose square is
 // 15625.
 foreach(var player in GameManager.Players){if(!player||!player.IsOwner||!Eligible(player)||!views.TryGetValue(player.playerIndex.Value,out var v)||!v.root||Time.time>=v.until)continue;var car=player.controller;var rb=car.sphereRigidbody;float t=Time.time;float jitter=Mathf.Sin(t*17f+player.playerIndex.Value*2.37f);Vector3 dir=Quaternion.AngleAxis(v.angle,car.car.up)*car.car.forward*Thrust+car.car.right*(Thrust*.35f*jitter);rb.AddForce(dir,ForceMode.Acceleration);if(rb.velocity.sqrMagnitude>15625f)rb.velocity=Vector3.ClampMagnitude(rb.velocity,125f);
 // Deliberately pseudo-random body torque: tiny, bounded, fixed-step, and never an absolute position/speed teleport.
 Vector3 impulse=car.car.up*(Thrust*.12f*Mathf.Sin(t*11f+player.playerIndex.Value))+car.car.forward*(Thrust*.045f*jitter);rb.angularVelocity=Vector3.ClampMagnitude(rb.angularVelocity+impulse*Time.fixedDeltaTime,18f);}}
/// <summary>
/// Places a primitive shape under a parent using local position and Euler angles.
/// </summary>
static GameObject Part(Transform parent,PrimitiveType type,string name,Color color,Vector3 scale,Vector3 position,Vector3 angles){var g=WorkshopVisual.Shape(type,name,color,scale);g.transform.SetParent(parent,false);g.transform.localPosition=position;g.transform.localRotation=Quaternion.Euler(angles);return g;}
/// <summary>
/// The rocket root rides the car's visual transform at a height of at least 0.55, or 0.82 of the
/// sphere radius if that is higher.
/// </summary>
static RocketView Build(SphereCarController car){var v=new RocketView{car=car};v.root=new GameObject("ACME-style cartoon roof rocket (visual only)");v.root.transform.SetParent(car.car,false);v.root.transform.localPosition=new Vector3(0f,Mathf.Max(.55f,car.SphereRadius*.82f),-.15f);
// Large crude red ACME-style missile fastened to the roof. All visuals stay local; the velocity impulse remains authoritative.
var red=new Color(.96f,.19f,.12f);var cream=new Color(1f,.91f,.68f);var yellow=new Color(1f,.72f,.13f);var gray=new Color(.27f,.31f,.36f);var black=new Color(.11f,.13f,.16f);
// The clamp and bearing stay still; only parts under the swivel turn with it.
Part(v.root.transform,PrimitiveType.Cube,"Roof clamp",gray,new Vector3(.78f,.16f,.8f),new Vector3(0f,-.17f,0f),Vector3.zero);Part(v.root.transform,PrimitiveType.Cylinder,"Wobbly swivel bearing",yellow,new Vector3(.32f,.13f,.32f),new Vector3(0f,.02f,0f),Vector3.zero);
// Everything parented to this pivot turns with the swivel angle set in Update.
v.swivel=new GameObject("Steerable rocket pivot").transform;v.swivel.SetParent(v.root.transform,false);v.swivel.localPosition=new Vector3(0f,.2f,0f);
Part(v.swivel,PrimitiveType.Cylinder,"Giant red rocket barrel",red,new Vector3(.44f,.92f,.44f),new Vector3(0f,.2f,0f),new Vector3(90f,0f,0f));Part(v.swivel,PrimitiveType.Sphere,"Rounded rocket nose",red,new Vector3(.85f,.85f,.55f),new Vector3(0f,.2f,.95f),Vector3.zero);Part(v.swivel,PrimitiveType.Cylinder,"Front warning ring",cream,new Vector3(.46f,.1f,.46f),new Vector3(0f,.2f,.69f),new Vector3(90f,0f,0f));Part(v.swivel,PrimitiveType.Cylinder,"Rear warning ring",yellow,new Vector3(.48f,.11f,.48f),new Vector3(0f,.2f,-.54f),new Vector3(90f,0f,0f));Part(v.swivel,PrimitiveType.Cylinder,"Enormous exhaust nozzle",black,new Vector3(.57f,.27f,.57f),new Vector3(0f,.2f,-.98f),new Vector3(90f,0f,0f));Part(v.swivel,PrimitiveType.Cylinder,"Nozzle orange rim",yellow,new Vector3(.6f,.07f,.6f),new Vector3(0f,.2f,-1.2f),new Vector3(90f,0f,0f));
// side takes -1 and 1, mirroring one fin and bolt to each side.
for(int side=-1;side<=1;side+=2){Part(v.swivel,PrimitiveType.Cube,"Oversized stabilizer fin",cream,new Vector3(.12f,.65f,.7f),new Vector3(side*.48f,.21f,-.48f),new Vector3(0f,0f,side*17f));Part(v.swivel,PrimitiveType.Sphere,"Loose mounting bolt",yellow,Vector3.one*.18f,new Vector3(side*.39f,-.12f,.35f),Vector3.zero);}
// Flames and smoke start hidden; Update shows them only while a burn is running.
v.flameOuter=Part(v.swivel,PrimitiveType.Capsule,"Orange exhaust flame",new Color(1f,.42f,.08f),Vector3.one,new Vector3(0f,.2f,-1.83f),new Vector3(90f,0f,0f)).transform;v.flameCore=Part(v.swivel,PrimitiveType.Capsule,"Yellow exhaust core",new Color(1f,.86f,.19f),Vector3.one,new Vector3(0f,.2f,-2.15f),new Vector3(90f,0f,0f)).transform;v.smoke=Part(v.swivel,PrimitiveType.Sphere,"Comic smoke puff",new Color(.55f,.57f,.6f),Vector3.one,new Vector3(0f,.25f,-2.95f),Vector3.zero).transform;v.flameOuter.gameObject.SetActive(false);v.flameCore.gameObject.SetActive(false);v.smoke.gameObject.SetActive(false);return v;}
/// <summary>
/// Also ends the budget mode, but leaves puffs and detached emitters to fade.
/// </summary>
void ClearViews(){foreach(var v in views.Values)if(v.root)Destroy(v.root);views.Clear();hornHeld.Clear();nextLocal.Clear();ClearBudget(false);}
// Death/local-drop cleanup: latched horn state and local cooldowns do not
// survive actual death.
internal void ClearPersonalRocket(int id){if(views.TryGetValue(id,out var v)){if(v.root)Destroy(v.root);views.Remove(id);}hornHeld.Remove(id);nextLocal.Remove(id);BudgetMarkSpent(id);}
/// <summary>
/// Forgetting the observed epoch makes the next Update treat the current epoch as new.
/// </summary>
internal void Reset(){ClearViews();observedEpoch=-1;}
/// <summary>
/// Unlike ClearViews, this destroys all lingering smoke and the shared material as well.
/// </summary>
void OnDestroy(){foreach(var v in views.Values)if(v.root)Destroy(v.root);views.Clear();ClearBudget(true);}
}}
