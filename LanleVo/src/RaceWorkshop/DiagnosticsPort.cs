/*
 * Logs round-flow snapshots so a stalled countdown or a failed native player reset shows up in the
 * plugin log. Tick compares the game's network state and round index with the last values it saw.
 * Any change restarts a wait timer and logs transitions into FINISH_ROUND_COUNTDOWN or
 * MATCH_RESULTS. While either countdown persists, it logs a repeating snapshot from Describe. A
 * Harmony finalizer on GameManager.ResetPlayers separately logs exceptions that method throws, at
 * most once per 15 seconds.
 */
using System;
using System.Linq;
using Game;
using HarmonyLib;
using UnityEngine;

namespace LanleVo.RaceWorkshop
{
    // Logging readiness at both ends distinguishes a client that never finished
    // loading from a native map/reset failure.
    internal static class WorkshopRoundDiagnostics
    {
        /// <summary>
        /// The GameManager, state and round seen on the previous Tick; comparing against them
        /// detects a new instance, a phase change or a new round.
        /// </summary>
        static GameManager observed;
        static float since, next;
        static int state = -1, round = -1;

        internal static void Tick(WorkshopPlugin p)
        {
            var game = GameManager.instance;
            // Resetting to -1 means the next available game always counts as a change and restarts
            // the timer.
            if (!game || !game.networkVariables) { observed = null; state = round = -1; return; }
            var phase = (int)game.networkVariables.state.Value;
            var number = game.networkVariables.roundIndex.Value;
            if (observed != game || phase != state || number != round)
            {
                // The first wait report comes 8 seconds after entering a phase, then every 15:
                // entering a countdown at t=100 logs at 108, 123, 138.
                observed = game; state = phase; round = number; since = Time.unscaledTime; next = since + 8;
                if (game.networkVariables.state.Value == GameManager.GameState.FINISH_ROUND_COUNTDOWN || game.networkVariables.state.Value == GameManager.GameState.MATCH_RESULTS) p.Note("Round transition: " + Describe(p, game));
            }
            // Only PREGAME_COUNTDOWN and FINISH_ROUND_COUNTDOWN get periodic reports; every other
            // phase returns here.
            if (game.networkVariables.state.Value != GameManager.GameState.FINISH_ROUND_COUNTDOWN && game.networkVariables.state.Value != GameManager.GameState.PREGAME_COUNTDOWN) return;
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 15f;
            p.Note("Countdown waiting for " + (Time.unscaledTime - since).ToString("F1") + "s: " + Describe(p, game));
        }

        static string Describe(WorkshopPlugin p, GameManager game)
        {
            var players = PlayerManager.instance ? PlayerManager.instance.players : null;
            // Where(x => x) uses Unity's bool conversion to drop destroyed player objects before
            // reading their network variables.
            var racers = players == null ? "none" : string.Join("; ", players.Where(x => x).Select(x => "player=" + x.playerIndex.Value + " owner=" + x.OwnerClientId + " local=" + x.IsOwner + " ready=" + x.readyToPlay.Value + " loaded=" + x.loadedMap.Value + " car=" + (bool)x.controller + " dead=" + x.isDead.Value + " matchPoint=" + x.isInFinishMode.Value).ToArray());
            // _hasResetPlayers is private, so it is read by reflection on every call.
            return "host=" + p.Host + " state=" + game.networkVariables.state.Value + " round=" + game.networkVariables.roundIndex.Value + " finishMode=" + game.networkVariables.isInFinishMode.Value + " resetComplete=" + AccessTools.Field(typeof(GameManager), "_hasResetPlayers").GetValue(game) + " menuTransition=" + ((bool)game.inGameMenu && game.inGameMenu.IsTransitioning) + " [" + racers + "]";
        }
    }

    [HarmonyPatch(typeof(GameManager), "ResetPlayers")]
    internal static class WorkshopResetDiagnosticPatch
    {
        /// <summary>
        /// One timestamp is shared by every failing call, so bursts of failures produce a single
        /// line per 15 seconds.
        /// </summary>
        private static float nextError;

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            // The original exception is retained; logging is rate-limited.
            if (__exception != null && WorkshopPlugin.Instance && Time.unscaledTime >= nextError)
            {
                nextError = Time.unscaledTime + 15f;
                WorkshopPlugin.Instance.Note("Native player reset failed before countdown: " + __exception);
            }
            // Returning the exception unchanged makes Harmony rethrow it to the caller.
            return __exception;
        }
    }
}
