/*
 * After the car controller applies its modifiers, this patch calls the controller's private
 * ClearModifiers through reflection for any car that ModifierImmunity reports as suppressed. The
 * thread-static resetting flag stops the postfix from acting again if ApplyModifiers runs while
 * the clear is in progress. A single warned flag limits the missing-method and failed-invoke
 * warnings to one log entry for the whole process.
 */
namespace LanleVo.ChaosSystems;

using HarmonyLib;
using Player;
using CyvoLio.Expanded;
using LanleVo.RaceWorkshop;
using UnityEngine;

/// <summary>
/// Priority.Last makes this postfix run after postfixes of default priority, such as StatsPatch's
/// stat application.
/// </summary>
[HarmonyPatch(typeof(SphereCarController), "ApplyModifiers")] [HarmonyPriority(Priority.Last)]
static class NuhUhNativeModifiersPatch {
    static bool warned;
    [System.ThreadStatic] static bool resetting;
    static readonly System.Reflection.MethodInfo Clear=AccessTools.Method(typeof(SphereCarController), "ClearModifiers");
    [HarmonyPostfix]
    static void Postfix(SphereCarController __instance) {
        if(resetting||!ModifierImmunity.IsSuppressed(__instance))return;
        if(Clear==null) {
            if(!warned) {
                warned=true;
                var plugin=WorkshopPlugin.Instance;
                if(plugin) plugin.ModuleLogger.LogWarning("Nuh-Uh: native ClearModifiers not found; stock modifier suppression is unavailable.");
            }
            return;
        }
        // resetting is set before the invoke and cleared in finally, so a thrown exception cannot
        // leave it set and silence later calls.
        try { resetting=true; Clear.Invoke(__instance,null); }
        catch(System.Exception exception) {
            if(!warned) {
                warned=true;
                var plugin=WorkshopPlugin.Instance;
                if(plugin) plugin.ModuleLogger.LogWarning("Nuh-Uh native stat reset unavailable: "+exception.GetType().Name+" "+exception.Message);
            }
        }
        finally { resetting=false; }
    }
}
