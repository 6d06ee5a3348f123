// The framework that hosts the modules (TankCards, ChaosSystems, ChaosCards) inside the CyvoLio.Expanded plugin.
using System; using System.Collections.Generic; using System.IO; using System.Linq; using BepInEx; using BepInEx.Configuration; using BepInEx.Logging; using BepInEx.Unity.Mono; using HarmonyLib; using Player; using UnityEngine;
namespace CyvoLio.Expanded {
/// A module is a component on the host plugin's GameObject, not a plugin: it keeps the id, .cfg file and log name of the standalone plugin it was, and shares the host's PluginInfo (artwork and audio sit beside the host DLL).
public abstract class ExpandedModule : MonoBehaviour { protected ConfigFile Config { get; private set; } protected ManualLogSource Logger { get; private set; } protected PluginInfo Info => ExpandedModules.host ? ExpandedModules.host.Info : null;
protected void Initialize(string id){ Config=new ConfigFile(Path.Combine(Paths.ConfigPath,id+".cfg"),false); Logger=BepInEx.Logging.Logger.CreateLogSource(id); ExpandedModules.modules[id]=this; } }
public static class ExpandedModules { internal static BaseUnityPlugin host; internal static readonly Dictionary<string,ExpandedModule> modules=new Dictionary<string,ExpandedModule>();
public static void Start(BaseUnityPlugin plugin){ host=plugin; plugin.gameObject.AddComponent<LanleVo.TankCards.TankPlugin>(); plugin.gameObject.AddComponent<LanleVo.ChaosSystems.ChaosPlugin>(); plugin.gameObject.AddComponent<LanleVo.ChaosCards.ChaosPlugin>(); }
public static void Stop(){ foreach(var module in modules.Values.ToArray())if(module)UnityEngine.Object.Destroy(module); modules.Clear(); }
public static ExpandedModule Find(string id)=>modules.TryGetValue(id,out var module)&&module?module:null; }
/// The settings of the former standalone workshop plugin carry over once, into a host settings file that does not exist yet.
public static class ExpandedConfig { public static void MigrateWorkshop(ConfigFile config){ string old=Path.Combine(Path.GetDirectoryName(config.ConfigFilePath),"lanlevo.raceworkshop.cfg"); if(File.Exists(config.ConfigFilePath)||!File.Exists(old))return; File.Copy(old,config.ConfigFilePath); config.Reload(); } }
/// All modules share one assembly, so each applies (and later unpatches) only the patch classes of its own namespace.
public static class ExpandedPatches { public static void Apply(Harmony harmony,Type owner){ foreach(var type in AccessTools.GetTypesFromAssembly(owner.Assembly).Where(t=>t.Namespace==owner.Namespace&&t.IsDefined(typeof(HarmonyPatch),false)))harmony.CreateClassProcessor(type).Patch(); } }
/// Players covered by The Nuh-Uh (ChaosSystems) keep stock behaviour: no modifier of any module may touch them.
public static class ModifierImmunity { public static bool IsSuppressed(int playerIndex){ var chaos=LanleVo.ChaosSystems.ChaosPlugin.Instance; return chaos&&chaos.Rules.IsImmune(playerIndex); }
public static bool IsSuppressed(PlayerData player)=>player&&IsSuppressed(player.playerIndex.Value);
public static bool IsSuppressed(SphereCarController car)=>car&&IsSuppressed(car.player);
/// A point counts as suppressed when it lies at an immune player's car: within the car sphere's radius plus half a metre.
public static bool IsSuppressedAt(Vector3 point)=>LanleVo.ChaosSystems.ChaosPlugin.Instance&&Game.GameManager.instance&&Game.GameManager.Players.Any(p=>p&&p.controller&&p.controller.sphereRigidbody&&IsSuppressed(p)&&Vector3.Distance(point,p.controller.sphereRigidbody.position)<=p.controller.SphereRadius+.5f); }
}
namespace CyvoLio.PickupLifecycle {
/// A pickup grant carries the life number (lives left) its player had when it was given. A counted death ends every life above the lives left after it, so older grants stop counting.
public sealed class PickupLives { readonly Dictionary<int,int> left=new Dictionary<int,int>();
public void Clear()=>left.Clear();
public bool Allows(int player,int life)=>!left.TryGetValue(player,out int lives)||life<=lives;
/// False for a death already counted (its life has already ended).
public bool Died(int player,int remaining){ if(!Allows(player,remaining+1))return false; left[player]=remaining; return true; }
/// Never above the lives left after the last counted death, so a fresh stamp is always allowed.
public int Stamp(int player,int life)=>left.TryGetValue(player,out int lives)?Math.Min(life,lives):life; }
}
