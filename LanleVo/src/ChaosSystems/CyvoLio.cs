using HarmonyLib;
using Obstacles;
using Player;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LanleVo.ChaosSystems {
[HarmonyPatch]
internal static class ChaosPeaTriggerPatch {

    /// <summary>
    /// Collects every OnTriggerEnter and OnTriggerStay overload declared directly on each listed
    /// zone type; DeclaredOnly leaves out inherited versions, so a type that only inherits these
    /// methods adds nothing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() {
        Type[] types = { typeof(KillZone), typeof(Zone), typeof(SlowDownZone), typeof(ZoneWithMinSpeed) };
        foreach(Type type in types) {
            string[] names = { "OnTriggerEnter", "OnTriggerStay" };
            for(int j = 0; j < names.Length; j++) {
                string name = names[j];
                IEnumerable<System.Reflection.MethodInfo> methods = type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly).Where((m) => m.Name == name);
                foreach(System.Reflection.MethodInfo method in methods)
                    yield return method;
            }
        }
    }

    /// <summary>
    /// The original trigger handler runs only when ChaosPeas.Replace returns false, because a
    /// Harmony prefix returning false skips the original. __0 is the handler's first argument, the
    /// entering collider.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(Component __instance, Collider __0) => !ChaosPeas.Replace(__instance, __0);
}

[HarmonyPatch]
internal static class ChaosPeaCollisionPatch {

    private static IEnumerable<MethodBase> TargetMethods() {
        // Each yielded method is wrapped by the same prefix below, which hands Replace the
        // collider taken from the Collision.
        yield return AccessTools.Method(typeof(BounceZone), "OnCollisionEnter");
        yield return AccessTools.Method(typeof(ZoneWithMinSpeed), "OnCollisionEnter");
    }

    [HarmonyPrefix]
    private static bool Prefix(Component __instance, Collision __0) => !ChaosPeas.Replace(__instance, __0.collider);
}

[HarmonyPatch(typeof(PlayerData), "Die")]
internal static class ChaosPeaDamagePatch {

    /// <summary>
    /// High priority puts this prefix ahead of lower-priority prefixes on Die, so a pea hit is
    /// diverted before they run.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(PlayerData __instance, Obstacle obstacle) {
        ChaosPlugin plugin = ChaosPlugin.Instance;
        // Death proceeds normally unless a plugin instance exists, peas are active and the
        // obstacle is a pea.
        if(plugin == null || !plugin.Peas.Active || !ChaosPeas.IsPea(obstacle)) return true;
        // A pea hit goes to Peas.Touch, and returning false cancels Die, so the player survives.
        plugin.Peas.Touch(obstacle, __instance);
        return false;
    }
}

/// <summary>
/// Marked Serializable so all public fields below can go through Unity's serializers.
/// </summary>
[Serializable]
public sealed class ChaosPacket {

    public string kind, session, catalog, note;
    public int epoch, player, other, card, serial, statToken;
    public int[] values, players, roles, teams, grants, selected, pausedLinks, immune;
    public float[] energy;
    public bool[] shields;
    public bool active, rolesOn, teamsOn, sabotage, magnetic, dash, potatoTriggered, explosivePeas, linkAll, tofu;
    public ulong[] peasSpent, gatesSpent;
    public float amount, radius;
    public Vector3 position, velocity;
    public Quaternion rotation;
    public ulong objectId;
}
}
