/*
 * Harmony prefix on InGameMenu.LateUpdate that holds back the obstacle-selection UI until the
 * networked draft data is complete. It reads and writes the menu's private pending-generation flag
 * through reflection. It clears the flag when there is no game manager or the state is not
 * SelectObstacle. It skips the original LateUpdate while pending data fails DraftReadiness.Ready,
 * and sets the flag again when the view is open and ready but has no UI elements. waitingSince and
 * reportedWaiting are static, so they are shared by every menu instance; the finalizer reports
 * exceptions to DraftFailure and lets them propagate.
 */
using BepInEx;
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LanleVo.TankCards
{
    [HarmonyPatch(typeof(Menus.InGameMenu), "LateUpdate")]
    internal static class DraftUiReadinessPatch
    {
        static readonly System.Reflection.FieldInfo Pending = AccessTools.Field(typeof(Menus.InGameMenu), "_shouldGenerateObstacles");
        static readonly System.Reflection.FieldInfo Elements = AccessTools.Field(typeof(Menus.InGameMenu), "_obstaclesUiElements");
        static float waitingSince = -1f; static bool reportedWaiting;
        [HarmonyPrefix]
        static bool Prefix(Menus.InGameMenu __instance)
        {
            // Without a plugin instance the original LateUpdate runs unchanged.
            if (!TankPlugin.Instance) return true;
            // Returning false skips the original LateUpdate for this frame.
            if (!GameManager.instance || GameManager.instance.networkVariables == null) { Pending.SetValue(__instance,false); waitingSince=-1f; reportedWaiting=false; return false; }
            var variables = GameManager.instance.networkVariables;
            bool wasPending = (bool)Pending.GetValue(__instance);
            // Outside the SelectObstacle state, a pending generation is dropped so that no stale draft
            // is built later.
            if (variables.state.Value != GameManager.GameState.SelectObstacle) { if (wasPending) Pending.SetValue(__instance,false); waitingSince=-1f; reportedWaiting=false; return true; }
            bool viewOpen = variables.state.Value==GameManager.GameState.SelectObstacle && __instance.IsObstacleSelectionEnabled;
            // With nothing pending and the view closed, the wait timer resets and the menu runs
            // normally.
            if(!wasPending && !viewOpen) { waitingSince=-1f; reportedWaiting=false; return true; }
            TankPlugin.Instance.EnsureCards();
            var manager = ObstacleManager.instance;
            // The network list is copied into an array so Ready can range-check every index
            // against the catalog size.
            int[] indices = new int[variables.obstaclesToSelectIndices.Count];
            for (int i = 0; i < indices.Length; i++) indices[i] = variables.obstaclesToSelectIndices[i];
            bool ready = DraftReadiness.Ready(variables.GetObstacleToGenerateCount(),
                indices.Length, variables.obstaclesModifiersIndices.Count, indices, manager && manager.allowedObstacleDescriptions != null ? manager.allowedObstacleDescriptions.Length : 0);
            if (wasPending && !ready)
            {
                // Unscaled time keeps the two-second wait counting while the game's time scale is
                // changed.
                if (waitingSince < 0f) waitingSince = Time.unscaledTime;
                if (!reportedWaiting && Time.unscaledTime-waitingSince > 2f)
                { reportedWaiting=true; TankPlugin.Instance.Note("Waiting for complete draft data: expected=" + variables.GetObstacleToGenerateCount() + " cards=" + indices.Length + " affixes=" + variables.obstaclesModifiersIndices.Count + " catalog=" + (manager && manager.allowedObstacleDescriptions != null ? manager.allowedObstacleDescriptions.Length : 0)); }
                // Only one note is logged per wait; the original stays blocked until the data is
                // ready.
                return false;
            }
            waitingSince=-1f; reportedWaiting=false;
            // An open, ready view with no elements array, or an empty one, is marked pending again
            // so the original LateUpdate builds the cards.
            if (viewOpen && ready && (!(Elements.GetValue(__instance) is Array e) || e.Length == 0)) Pending.SetValue(__instance, true);
            return true;
        }
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) { if (__exception != null && TankPlugin.Instance) TankPlugin.Instance.DraftFailure("selection UI", __exception); return __exception; }
    }
}
