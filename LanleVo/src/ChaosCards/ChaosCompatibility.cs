/*
 * Connects the game to the chaos card plugin through Harmony hooks on obstacle setup and drafting,
 * game start, round end, cleanup, obstacle spawning, text lookup, car stats, gravity sampling and
 * surface swapping. Each hook leaves the game's own behaviour alone when ChaosPlugin.Instance is
 * absent. Card index 3 is the exception among cards: its obstacle spawns normally, and while it is
 * being placed on the server, CapturingSelection is set so the two SwapSurface prefixes pass the
 * affected tiles and obstacles to Capture instead of swapping them. Every other card index skips
 * the spawn and is queued for its player. Small helper types for checksums, placement completion,
 * surface overrides and match flags follow.
 */
namespace LanleVo.ChaosCards;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Game;
using Game.Levels;
using Obstacles;
using Player;
using UnityEngine;
using UnityEngine.Localization;
using World;
using CyvoLio.Expanded;

[HarmonyPatch(typeof(ObstacleManager), "Awake")]
internal static class CatalogPatch {
    [HarmonyPostfix]
    static void Postfix() => ChaosPlugin.Instance?.EnsureCards();
}

/// <summary>
/// Calls EnsureCards before every random obstacle draw, in addition to the call after
/// ObstacleManager.Awake.
/// </summary>
[HarmonyPatch(typeof(ObstacleManager), "GetRandomObstaclesDescriptions")]
internal static class BeforeDraftPatch {
    [HarmonyPrefix]
    static void Prefix() => ChaosPlugin.Instance?.EnsureCards();
}

[HarmonyPatch(typeof(GameManager), "GenerateObstaclesToSelect")]
internal static class DraftPatch {
    [HarmonyPostfix]
    static void Postfix(GameManager __instance) => ChaosPlugin.Instance?.ForceDraft(__instance);
}

[HarmonyPatch(typeof(GameManager), "StartGame")]
internal static class StartPatch {
    /// <summary>
    /// Returning false skips StartGame. With no plugin instance the original always runs; otherwise
    /// CanStart decides.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix() => !ChaosPlugin.Instance || ChaosPlugin.Instance.CanStart();
}

[HarmonyPatch(typeof(GameManager), "EndRoundClientRpc")]
internal static class EndPatch {
    [HarmonyPrefix]
    static void Prefix() => ChaosPlugin.Instance?.EndRace();
}

[HarmonyPatch(typeof(GameManager), "CleanUpGame")]
internal static class CleanupPatch {
    [HarmonyPrefix]
    static void Prefix() => ChaosPlugin.Instance?.ClearMatch();
}

[HarmonyPatch(typeof(ObstacleDescription), "Spawn", new Type[] { typeof(PlayerData), typeof(Vector3), typeof(Quaternion), typeof(Vector3), typeof(bool), typeof(int) })]
internal static class SpawnPatch {
    [HarmonyPostfix]
    static void Postfix(ObstacleDescription __instance, Obstacle __result) {
        // Only on the server and only for card 3: the spawned obstacle is tied back to the card
        // description. For queued cards __result is null here, so this does nothing.
        if(ChaosPlugin.Instance && ChaosPlugin.CardIndex(__instance) == 3 && __result && __result.IsServer)
            __result.description = __instance;
    }
    [HarmonyPrefix]
    static bool Prefix(ObstacleDescription __instance, PlayerData player, ref Obstacle __result) {
        int index = ChaosPlugin.CardIndex(__instance);
        // A negative index means the description is not a chaos card, and card 3 uses the normal
        // spawn. Either way the original Spawn runs.
        if(!ChaosPlugin.Instance || index < 0 || index == 3) return true;
        // Any other card spawns no object. The effect is queued for the placing player and the
        // caller receives a null obstacle.
        ChaosPlugin.Instance.Queue(player, index);
        __result = null;
        return false;
    }
}

[HarmonyPatch(typeof(UI.TextProcessor), "Process", new Type[] { typeof(LocalizedString) })]
internal static class TextPatch {
    [HarmonyPrefix]
    static bool Prefix(LocalizedString s, ref string __result) {
        // When the plugin supplies replacement text, the game's own text processing is skipped.
        if(ChaosPlugin.Instance && ChaosPlugin.Instance.Text(s, out string text)) {
            __result = text;
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(SphereCarController), "ApplyModifiers")]
internal static class StatsPatch {
    [HarmonyPostfix]
    static void Postfix(SphereCarController __instance) => ChaosPlugin.Instance?.ApplyStats(__instance);
}

[HarmonyPatch(typeof(GravityShapesManager), "GetGravityAtPoint", new Type[] { typeof(Vector3) })]
internal static class GravityPatch {
    [HarmonyPostfix]
    static void Postfix(Vector3 __0, ref Vector3 __result) {
        // Scales the sampled gravity vector by the plugin's GravityFactor unless ModifierImmunity
        // suppresses modifiers at that point.
        if(ChaosPlugin.Instance && !ModifierImmunity.IsSuppressedAt(__0))
            __result = __result * ChaosPlugin.Instance.GravityFactor;
    }
}

[HarmonyPatch]
internal static class GravityAxisPatch {
    /// <summary>
    /// Selects the overload that has a by-reference Vector3 second parameter, so both
    /// GetGravityAtPoint overloads get the same scaling.
    /// </summary>
    static MethodBase TargetMethod() =>
        AccessTools.Method(typeof(GravityShapesManager), "GetGravityAtPoint", new Type[] { typeof(Vector3), typeof(Vector3).MakeByRefType() });
    [HarmonyPostfix]
    static void Postfix(Vector3 __0, ref Vector3 __result) {
        if(ChaosPlugin.Instance && !ModifierImmunity.IsSuppressedAt(__0))
            __result = __result * ChaosPlugin.Instance.GravityFactor;
    }
}

[HarmonyPatch(typeof(ObstacleSurfaceSwap), "OnPlace")]
internal static class TerrainPlacePatch {
    [HarmonyPrefix]
    static void Prefix(ObstacleSurfaceSwap __instance) {
        // Turns on capture only for card 3 on the server, so the SwapSurface calls made inside
        // OnPlace are intercepted.
        if(ChaosPlugin.Instance && ChaosPlugin.CardIndex(__instance.description) == 3 && __instance.IsServer)
            ChaosPlugin.Instance.CapturingSelection = true;
    }
    /// <summary>
    /// Runs whether or not OnPlace throws, so CapturingSelection cannot stay on after placement.
    /// The exception is returned unchanged and still propagates.
    /// </summary>
    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception) {
        if(ChaosPlugin.Instance) ChaosPlugin.Instance.CapturingSelection = false;
        return __exception;
    }
}

[HarmonyPatch(typeof(LevelManager), "SwapSurface", new Type[] { typeof(List<LevelTileObject>), typeof(Surface), typeof(bool) })]
internal static class TerrainTilesPatch {
    [HarmonyPrefix]
    static bool Prefix(List<LevelTileObject> containedTiles) {
        // While capturing, the tiles go to Capture and the level's surface swap is skipped.
        if(!ChaosPlugin.Instance || !ChaosPlugin.Instance.CapturingSelection) return true;
        ChaosPlugin.Instance.Capture(containedTiles);
        return false;
    }
}

[HarmonyPatch(typeof(ObstacleManager), "SwapSurface", new Type[] { typeof(List<Obstacle>), typeof(Surface) })]
internal static class TerrainObstaclesPatch {
    [HarmonyPrefix]
    static bool Prefix(List<Obstacle> obstacles) {
        // Same capture rule as the tile patch, applied to the obstacles that would have had their
        // surface swapped.
        if(!ChaosPlugin.Instance || !ChaosPlugin.Instance.CapturingSelection) return true;
        ChaosPlugin.Instance.Capture(obstacles);
        return false;
    }
}

public static class ChaosCompatibility {
    /// Recompute an upstream configuration checksum after a catalog edit.
    public static string CatalogFingerprint(string previous, string[] ids, Func<string[], string> compute) {
        // A null or empty id list keeps the previous value, or gives "" when previous is null.
        // Otherwise the result depends only on compute(ids).
        if(ids == null || ids.Length == 0) return previous ?? "";
        return compute(ids);
    }
}

/// Authoritative placement lifecycle for upstream obstacles.
public static class ChaosPlacement {
    /// Convert an authoritative placement-complete signal into one ownership change.
    ///
    /// Terrain (kind 3) uses the terrain capture path.
    public static bool CompleteWithoutObject(int kind, bool owner, bool selected, bool placing) {
        // True only when owner, selected and placing all hold and kind is 0, 1, 2 or 4. Kind 3 and
        // any value outside 0–4 return false.
        return owner && selected && placing && kind >= 0 && kind <= 4 && kind != 3;
    }
}

/// <summary>
/// Records sections marked by an ordinary card. Allows is always true for permanent requests.
/// Otherwise it is false only while a section is marked, for example after OrdinaryCard(s) and
/// before ChaosCard(s) or ResetMatch.
/// </summary>
public sealed class ChaosSurfacePolicy<T> {
    private readonly HashSet<T> overridden = new HashSet<T>();
    public void OrdinaryCard(T section) => overridden.Add(section);
    public void ChaosCard(T section) => overridden.Remove(section);
    public bool Allows(T section, bool permanent) => permanent || !overridden.Contains(section);
    public void ResetMatch() => overridden.Clear();
}

/// <summary>
/// StatSwapSelected stays true across races, because BeginRace and EndRace leave it alone. Only
/// ResetMatch clears it.
/// </summary>
public sealed class ChaosMatchRules {
    public bool StatSwapSelected { get; private set; }
    public void SelectStatSwap() => StatSwapSelected = true;
    public void BeginRace() { }
    public void EndRace() { }
    public void ResetMatch() => StatSwapSelected = false;
}
