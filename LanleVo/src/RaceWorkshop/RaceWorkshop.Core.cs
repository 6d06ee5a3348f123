/*
 * Connects a racing game's obstacle, draft, round, scoring and player events to a plugin singleton
 * through Harmony prefixes and postfixes, each of which does nothing when
 * `WorkshopPlugin.Instance` is absent. Catalog hooks make sure the workshop cards exist before
 * obstacles are drafted. Relocate hooks take over placement and deletion for obstacles the move
 * tool owns. Round hooks gate the start, record the end, clean up, and rescore. A scoped flag
 * hides temporary obstacles while kill score is computed. A pad timer turns per-frame presence
 * into hold, cooldown and completion stages, and a flat packet class carries networked state.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Player;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Game;
using Game.Scores;
using Unity.Netcode;
using TMPro;
namespace LanleVo.RaceWorkshop;
/// <summary>
/// Turns repeated `Advance` calls into stage 0 idle, 1 holding, 2 cooldown, 3 just fired (0.65 s),
/// or 4 inside but moving. It returns true only on the call that completes a hold. With hold 2 and
/// cooldown 5, arriving stopped at t=10 gives Progress 0.5 at t=11 and fires at t=12. Stage 3 then
/// lasts until 12.65, and stage 2 shows (now-12)/5 until t=17.
/// </summary>
public sealed class WorkshopPadCycle
{
    /// <summary>
    /// `completed` starts far in the past so the first call is never inside the 0.65 s window or
    /// the cooldown. `instantLatched` stops a pad with zero hold and zero cooldown from firing on
    /// every frame.
    /// </summary>
    public int Stage { get; private set; } private double started = -1, completed = -1000000; private double lastNow = -1; private bool instantLatched;
    public double Progress { get; private set; } public bool Advance(double now, bool inside, bool stopped, double hold, double cooldown)
    { if (double.IsNaN(now) || double.IsInfinity(now) || hold < 0 || cooldown < 0) return false; if (now < lastNow) { started = -1; completed = -1000000; instantLatched = false; } lastNow = now; if (!inside) { started = -1; instantLatched = false; if (now - completed < .65) { Stage = 3; Progress = 1; } else if (now - completed < cooldown) { Stage = 2; Progress = Math.Max(0, Math.Min(1, (now - completed) / cooldown)); } else { Stage = 0; Progress = 0; } return false; }
        // A pad with zero hold and zero cooldown shows stage 3 only once it has latched. Staying
        // inside during cooldown restarts the hold from zero afterwards.
        if (now - completed < .65 && (hold != 0 || cooldown != 0 || instantLatched)) { Stage = 3; Progress = 1; return false; } if (now - completed < cooldown) { started = -1; Stage = 2; Progress = Math.Max(0, Math.Min(1, (now - completed) / cooldown)); return false; }
        // When a hold is required, moving drops the hold and shows stage 4. A latched instant pad
        // stays idle until the player leaves. A hold of zero or less completes on the first frame.
        if (hold > 0 && !stopped) { started = -1; Stage = 4; Progress = 0; return false; } if (hold == 0 && cooldown == 0 && instantLatched) { Stage = 0; Progress = 0; return false; } if (started < 0) started = now; Stage = 1; Progress = hold <= 0 ? 1 : Math.Min(1, (now - started) / hold); if (Progress < 1) return false; completed = now; started = -1; instantLatched = true; Stage = 3; Progress = 1; return true; }
}
/// <summary>
/// Runs after the named mods' postfixes so the workshop cards are added once their catalogs exist.
/// </summary>
[HarmonyPatch(typeof(ObstacleManager), "Awake")]
static class WorkshopCatalogPatch { [HarmonyPostfix, HarmonyAfter("lanlevo.tankcards", "lanlevo.chaossystems")] static void Postfix() { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.EnsureCards(); } }
[HarmonyPatch(typeof(ObstacleManager), "GetRandomObstaclesDescriptions")]
static class WorkshopCatalogDraftPatch { [HarmonyPrefix] static void Prefix() { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.EnsureCards(); } }
/// <summary>
/// Returning false skips the game's own placement when the relocate tool owns this delete object.
/// </summary>
[HarmonyPatch(typeof(ObstacleDelete), "OnPlace")]
static class WorkshopMovePlacePatch
{ [HarmonyPrefix] static bool Prefix(ObstacleDelete __instance) { var p=WorkshopPlugin.Instance; if (!p||!p.Relocate.Tool(__instance)) return true; p.Relocate.Placed(__instance); return false; } }
/// <summary>
/// Normal placement is suppressed for obstacles the move tool holds, except while the relocate code
/// is committing its own placement.
/// </summary>
[HarmonyPatch(typeof(PlayerData), "PlaceObstacle")]
static class WorkshopMovePlayerPatch { [HarmonyPrefix] static bool Prefix(Obstacle obstacle) { var p=WorkshopPlugin.Instance; return !p || p.Relocate.committing || !p.Relocate.Tool(obstacle); } }
/// <summary>
/// Reserved obstacles cannot be deleted through this overload.
/// </summary>
[HarmonyPatch(typeof(ObstacleManager), "Delete", [typeof(Obstacle)])]
static class WorkshopReservedDeletePatch { [HarmonyPrefix] static bool Prefix(Obstacle obstacle) { var p=WorkshopPlugin.Instance; return !p || !p.Relocate.Reserved(obstacle); } }
[HarmonyPatch(typeof(GameManager), "GenerateObstaclesToSelect")]
static class WorkshopDraftPatch {
    [HarmonyPostfix, HarmonyAfter("lanlevo.tankcards", "lanlevo.chaossystems")]
    static void Postfix(GameManager __instance)
    {
        // Applies only on the host. A `DraftCard` setting of 0 turns this off, and otherwise it is
        // a 1-based index into `Cards`, so a setting of 3 uses `Cards[2]`.
        var p = WorkshopPlugin.Instance; if (!p || !p.Host || p.Settings["DraftCard"] == 0) return; int index = p.Settings["DraftCard"]-1; var d = p.Cards[index]; if (!d) return;
        // The private draft arrays are read by reflection and edited in place, so the game's own
        // references see the change.
        var obstacles = AccessTools.Field(typeof(GameManager), "_obstaclesToSelect").GetValue(__instance) as (int, ObstacleDescription)[];
        var affixes = AccessTools.Field(typeof(GameManager), "_obstacleAffixDescriptions").GetValue(__instance) as (int, ObstacleAffixDescription)[];
        // The last draft slot is always the one replaced.
        if (obstacles == null || obstacles.Length == 0) return; int slot = obstacles.Length - 1; int obstacleIndex = ObstacleManager.GetIndexFromDescription(d, false);
        // The local tuple and the networked index are both written so clients show the same card.
        obstacles[slot] = (obstacleIndex, d); __instance.networkVariables.obstaclesToSelectIndices[slot] = obstacleIndex;
        // The forced card gets the `None` affix at index 0 in both the local array and the network
        // variable.
        if (affixes != null && slot < affixes.Length) { affixes[slot] = (0, ObstacleAffixManager.None); __instance.networkVariables.obstaclesModifiersIndices[slot] = 0; }
    }
}
/// <summary>
/// When `CanStart` returns false, `StartGame` does not run at all.
/// </summary>
[HarmonyPatch(typeof(GameManager), "StartGame")]
static class WorkshopStartPatch { [HarmonyPrefix] static bool Prefix() => !WorkshopPlugin.Instance || WorkshopPlugin.Instance.CanStart(); }
[HarmonyPatch(typeof(GameManager), "EndRoundClientRpc")]
static class WorkshopEndPatch { [HarmonyPrefix] static void Prefix() { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.End(); } }
[HarmonyPatch(typeof(GameManager), "CleanUpGame")]
static class WorkshopCleanupPatch { [HarmonyPrefix] static void Prefix() { if (WorkshopPlugin.Instance) { WorkshopPlugin.Instance.Reset(); WorkshopCompatibility.Reset(); } } }
[HarmonyPatch(typeof(GameManager), nameof(GameManager.UpdateAllScores))]
static class WorkshopScorePatch { [HarmonyPostfix] static void Postfix() { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.Score(); } }
[HarmonyPatch(typeof(GameManager), nameof(GameManager.ResetPlayers))]
static class WorkshopTempPatch { [HarmonyPostfix] static void Postfix() { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.World.CleanTemporary(); } }
/// <summary>
/// Obstacles carrying the `Temporary` affix value are never respawned.
/// </summary>
[HarmonyPatch(typeof(Obstacle), "Respawn")]
static class WorkshopNoRespawnPatch { [HarmonyPrefix] static bool Prefix(Obstacle __instance) => __instance.affixIndex.Value != WorkshopObject.Temporary; }
[HarmonyPatch(typeof(SphereCarController), "ApplyModifiers")]
static class WorkshopWeightPatch { [HarmonyPostfix] static void Postfix(SphereCarController __instance) { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.World.Penalty(__instance); } }
[HarmonyPatch(typeof(PlayerNetworking), "OnNetworkSpawn")]
static class WorkshopSensorPatch
{
    /// <summary>
    /// One sensor per car sphere is kept, and it is reused on respawn rather than added again. Its
    /// player reference is refreshed on every spawn.
    /// </summary>
    [HarmonyPostfix] static void Postfix(PlayerNetworking __instance)
    {
        var p = WorkshopPlugin.Instance; if (!p || !__instance.carController) return;
        var sensor = __instance.carController.sphereRigidbody.GetComponent<WorkshopImpactSensor>();
        if (!sensor) sensor = __instance.carController.sphereRigidbody.gameObject.AddComponent<WorkshopImpactSensor>();
        sensor.player = __instance.playerInfos;
    }
}
[HarmonyPatch(typeof(PlayerData), "Die")]
static class WorkshopCargoDeathPatch
{
    /// <summary>
    /// The life count is captured before `Die` so the postfix records a death only when a life was
    /// actually lost on the owning instance.
    /// </summary>
    [HarmonyPrefix] static void Prefix(PlayerData __instance, out int __state) => __state = __instance.lifeCount.Value;
    [HarmonyPostfix] static void Postfix(PlayerData __instance, int __state, Obstacle __0) { if (WorkshopPlugin.Instance && __instance.IsOwner && __instance.lifeCount.Value < __state) WorkshopPlugin.Instance.RecordDeath(__instance, __0); }
}
[HarmonyPatch(typeof(SphereCarController), "PerformDash")]
static class WorkshopDashStatisticsPatch
{
    /// <summary>
    /// `__runOriginal` is false when a prefix cancelled the dash, so cancelled dashes are neither
    /// counted nor passed to flight.
    /// </summary>
    [HarmonyPostfix] static void Postfix(SphereCarController __instance, bool __runOriginal) { if (__runOriginal && WorkshopPlugin.Instance && __instance.player) { WorkshopPlugin.Instance.RecordDash(__instance.player); if (WorkshopPlugin.Instance.Flight) WorkshopPlugin.Instance.Flight.OnDash(__instance); } }
}
/// <summary>
/// A negative `localIndex` matches every local player of the leaving client.
/// </summary>
[HarmonyPatch(typeof(PlayerManager), "RemovePlayer")]
static class WorkshopLeavePatch { [HarmonyPrefix] static void Prefix(ulong id, int localIndex)
{ var p = WorkshopPlugin.Instance; if (!p || !p.Host) return; foreach (var player in PlayerManager.instance.players.Where(x => x && x.OwnerClientId == id && (localIndex < 0 || x.LocalIndex == localIndex))) WorkshopCompatibility.Leave(player.playerIndex.Value); } }
[HarmonyPatch(typeof(ScoreChunk), "GetKillScoreChunks")]
static class WorkshopNeutralScorePatch
{
    /// <summary>
    /// The previous flag value is saved so nested calls restore it correctly.
    /// </summary>
    [HarmonyPrefix] static void Prefix(out bool __state)
    {
        __state = WorkshopNeutralKills.active;
        WorkshopNeutralKills.active = true;
    }
    [HarmonyPostfix] static void Postfix(bool __state) => WorkshopNeutralKills.active = __state;
    /// <summary>
    /// The finalizer restores the flag even if kill scoring throws, so temporary obstacles are not
    /// left hidden from lookups.
    /// </summary>
    [HarmonyFinalizer] static void Finalizer(bool __state) => WorkshopNeutralKills.active = __state;
}
static class WorkshopNeutralKills { internal static bool active; }
[HarmonyPatch(typeof(ObstacleManager), "GetObstacleByNetworkId")]
static class WorkshopNeutralLookupPatch
{
    [HarmonyPostfix] static void Postfix(ref Obstacle __result)
    {
        // While kill score is computed, temporary obstacles resolve to null, so kills by them
        // credit no obstacle owner.
        if (WorkshopNeutralKills.active && __result && __result.affixIndex.Value == WorkshopObject.Temporary) __result = null;
    }
}
/// <summary>
/// One flat, serializable message shape with public fields for every workshop message, filled as
/// each message needs.
/// </summary>
[Serializable] public sealed class WorkshopPacket { public string kind, session, hash, text, clip; public int epoch, player, other, card, id, round, travel, vertigoAngle; public bool hasContact, active, roadworks, ground, fragile, duplicate, vertigo, baseRoadworks, baseVertigo, flightAll, rocketAll, pickupState; public int pickupLife; public int[] flightPlayers, rocketPlayers, pickupFlightLives, pickupRocketLives, pickupVertigoPlayers, pickupVertigoLives; public ulong[] portalA, portalB; public int[] portalPairs, portalTravellers, portalVersions; public ulong[] flipperObjects; public int[] flipperSerials; public float[] flipperStarts, flipperHolds, flipperReturns; public int[] values; public int[] acked; public ulong objectId, target; public ulong[] objects, depotPickup, depotDelivery; public float number, volume, shockRadius, shockForce; public Vector3 position, velocity, scale; public Quaternion rotation; public Vector3[] positions, scales; public Quaternion[] rotations; public int cargoState; }
