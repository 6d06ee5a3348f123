/*
 * Coordinates tethered pairs when one partner loses a life, either breaking the tether or
 * respawning both partners before it resumes. The Harmony patch at the end reports a lost life
 * from Die to Died on the owning client, which pauses the pair locally and submits a linkdeath
 * packet through the plugin. Request checks it against the tracked life counts and either breaks
 * the pair or opens a ChaosLinkCycle with a fresh serial and emits linkreset. Event applies
 * emitted packets locally, forcing the partner to respawn and marking owned players as waiting.
 * Tick turns each wait into linkready or linkfail, and on the host it times out cycles and emits
 * linkresume.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using Game;
using Player;

namespace LanleVo.ChaosSystems;

sealed class ChaosLinks
{
    /// <summary>
    /// Read through reflection because the flag is private; if the field is absent this stays null,
    /// Resetting then reports false and Event fails every reset.
    /// </summary>
    static readonly FieldInfo resetting = AccessTools.Field(typeof(PlayerData), "_resettingToSpawn");
    readonly ChaosPlugin p;
    int serial;
    /// <summary>
    /// Last accepted life count per player, seeded by Begin; a linkdeath is accepted only if it
    /// reports fewer lives than this.
    /// </summary>
    readonly Dictionary<int, int> lives = new();
    /// <summary>
    /// Open respawn cycle per pair id, replaced on each accepted death and removed on break or
    /// resume.
    /// </summary>
    readonly Dictionary<int, ChaosLinkCycle> cycles = new();
    /// <summary>
    /// Locally owned players waiting for their respawn to finish, with the linkreset packet whose
    /// serial they must echo back; waitStart holds when each wait began, for the 10 second timeout
    /// in Tick.
    /// </summary>
    readonly Dictionary<int, ChaosPacket> waiting = new();
    readonly Dictionary<int, double> waitStart = new();
    /// <summary>
    /// When a pair's cycle became complete; Tick resumes the pair only 0.35 s after this.
    /// </summary>
    readonly Dictionary<int, double> completedAt = new();
    /// <summary>
    /// Players whose pulls are suppressed on this client, from their death until linkbreak or
    /// linkresume arrives.
    /// </summary>
    readonly HashSet<int> localPause = new();
    internal ChaosLinks(ChaosPlugin plugin) => p = plugin;
    internal static bool Resetting(PlayerData player) => player && resetting != null && (bool)resetting.GetValue(player);
    /// <summary>
    /// A player counts as available only with a controller, alive, not finished and with at least
    /// one life left.
    /// </summary>
    static bool Available(PlayerData player) => player && player.controller && !player.isDead.Value && !player.finishedRace.Value && player.lifeCount.Value > 0;
    internal void Clear()
    {
        lives.Clear(); cycles.Clear(); waiting.Clear(); waitStart.Clear(); completedAt.Clear(); localPause.Clear();
    }
    internal void Begin()
    {
        Clear();
        foreach (var id in p.Rules.teams.Keys)
        {
            var player = ChaosPlugin.Find(id);
            // Takes the larger of the player's count and the configured lives, so a count of 0
            // with 3 configured records 3 and a first death reporting 2 passes the check in
            // Request.
            if (player) lives[id] = Math.Max(player.lifeCount.Value, GameManager.instance.networkVariables.playerLifeCount.Value);
        }
    }
    internal bool CanPull(int a, int b) => p.Rules.CanTether(a, b) && !localPause.Contains(a) && !localPause.Contains(b);
    internal void Died(PlayerData player, int before)
    {
        // Ignores copies this client does not own and any call where the count did not drop, so a
        // Die that costs no life does nothing.
        if (!player || !player.IsOwner || !p.Rules.RoundActive || !p.Racing || player.lifeCount.Value >= before) return;
        var id = player.playerIndex.Value;
        if (!p.Rules.teams.TryGetValue(id, out var pair)) return;
        // Pauses every member of the dead player's pair at once, so CanPull stops both ends of the
        // tether before any reply arrives.
        foreach (var pair2 in p.Rules.teams.Where(x => x.Value == pair)) localPause.Add(pair2.Key);
        p.World.ForgetMotion(id);
        // card carries the remaining lives; active says the game is already respawning this player
        // instead of leaving it dead.
        p.Request(new ChaosPacket { kind = "linkdeath", player = id, card = player.lifeCount.Value, active = Resetting(player) && !player.isDead.Value });
    }
    void Break(int pair)
    {
        cycles.Remove(pair); completedAt.Remove(pair);
        p.Emit(new ChaosPacket { kind = "linkbreak", card = pair });
        p.Snapshot();
    }
    internal void Request(PlayerData player, ChaosPacket packet)
    {
        var id = packet.player;
        if (!p.Rules.teams.TryGetValue(id, out var pair)) return;
        if (packet.kind == "linkdeath")
        {
            // Rejects counts that are not lower than the last accepted one, which drops repeated
            // reports: with 3 recorded, a report of 2 is taken and stored, and a second report of
            // 2 is ignored.
            if (!lives.TryGetValue(id, out var before) || packet.card >= before || packet.card < 0) return;
            lives[id] = packet.card;
            var pair2 = p.Rules.teams.Where(x => x.Value == pair).Select(x => x.Key).ToArray();
            var other = pair2.FirstOrDefault(x => x != id);
            // Breaks the pair when it lacks exactly two members, or when ShouldRespawn, given the
            // TetherDeathMode setting, the remaining lives, the active flag and whether both
            // players are available, declines a respawn.
            if (pair2.Length != 2 || !ChaosLinkCycle.ShouldRespawn(p.Settings["TetherDeathMode"], packet.card, packet.active, Available(player) && Available(ChaosPlugin.Find(other))))
            {
                Break(pair); return;
            }
            // Each accepted death gets a new serial, so replies for an older cycle of the same
            // pair fail the serial check below.
            var cycle = new ChaosLinkCycle(p.Rules.Epoch, ++serial, pair, id, other, ChaosPlugin.Now);
            cycles[pair] = cycle; completedAt.Remove(pair);
            p.Rules.pausedLinks.Add(pair);
            p.Emit(new ChaosPacket { kind = "linkreset", player = id, other = other, card = pair, serial = cycle.Serial });
            p.Snapshot();
            return;
        }
        // Every other kind only counts for the pair's current cycle; packets with a stale serial
        // are dropped.
        if (!cycles.TryGetValue(pair, out var current) || packet.serial != current.Serial) return;
        if (packet.kind == "linkfail") { Break(pair); return; }
        // Anything else is an acknowledgement; once Acknowledge accepts it and the cycle reports
        // Complete, the time is stamped for Tick's resume delay.
        if (current.Acknowledge(packet.epoch, packet.serial, id) && current.Complete) completedAt[pair] = ChaosPlugin.Now;
    }
    internal void Event(ChaosPacket packet)
    {
        // For these packets card holds the pair id.
        var ids = p.Rules.teams.Where(x => x.Value == packet.card).Select(x => x.Key).ToArray();
        if (packet.kind == "linkbreak" || packet.kind == "linkresume")
        {
            foreach (var id in ids)
            {
                // Both break and resume clear all local pause and wait state for the pair's
                // members.
                localPause.Remove(id); waiting.Remove(id); waitStart.Remove(id); p.World.ForgetMotion(id);
            }
            if (packet.kind == "linkbreak") p.Rules.BreakPair(packet.card);
            else p.Rules.pausedLinks.Remove(packet.card);
            return;
        }
        // Any other kind is a reset: the link is paused here for both named players.
        p.Rules.pausedLinks.Add(packet.card);
        foreach (var id in new[] { packet.player, packet.other })
            if (p.Rules.teams.ContainsKey(id))
            {
                p.World.ForgetMotion(id);
                var local = ChaosPlugin.Find(id);
                // Only the owning client drives a player's respawn; elsewhere the player just has
                // its motion forgotten.
                if (!local || !local.IsOwner) continue;
                localPause.Add(id); waiting[id] = packet; waitStart[id] = ChaosPlugin.Now;
                if (!Available(local) || resetting == null) { Fail(id, packet); continue; }
                // The dead player is already respawning, so only the partner is forced: the
                // private flag is set first and the reset is requested with its current position,
                // rotation, facing and velocities.
                if (!Resetting(local) && id != packet.player)
                    try
                    {
                        var car = local.controller; var body = car.sphereRigidbody;
                        resetting.SetValue(local, true);
                        local.ResetToSpawnServerRpc(local.LocalIndex, body.position, body.rotation, car.car.forward, body.velocity, body.angularVelocity);
                    }
                    catch (Exception ex) { p.Note("Linked respawn failed: " + ex.Message); Fail(id, packet); }
            }
    }
    void Fail(int id, ChaosPacket packet)
    {
        waiting.Remove(id); waitStart.Remove(id);
        p.Request(new ChaosPacket { kind = "linkfail", player = id, serial = packet.serial });
    }
    internal void Tick()
    {
        if (!p.Rules.RoundActive || !p.Racing) return;
        // Iterates a copy because Fail and the ready branch remove entries; the ContainsKey check
        // skips any gone since the copy was taken.
        foreach (var item in waiting.ToArray())
        {
            var id = item.Key; if (!waiting.ContainsKey(id)) continue;
            var packet = item.Value; var player = ChaosPlugin.Find(id);
            // A wait fails when the player becomes unavailable or 10 seconds pass, and succeeds as
            // soon as its reset flag clears.
            if (!Available(player) || ChaosPlugin.Now - waitStart[id] > 10) Fail(id, packet);
            else if (!Resetting(player))
            {
                waiting.Remove(id); waitStart.Remove(id);
                p.Request(new ChaosPacket { kind = "linkready", player = id, serial = packet.serial });
            }
        }
        if (!p.IsHost) return;
        foreach (var pair in p.Rules.teams.Values.Distinct().ToArray())
        {
            var players = p.Rules.teams.Where(x => x.Value == pair).Select(x => ChaosPlugin.Find(x.Key)).ToArray();
            // On the host every pair is checked each tick and broken when it lacks two available
            // players.
            if (players.Length != 2 || players.Any(x => !Available(x))) { Break(pair); continue; }
            if (!cycles.TryGetValue(pair, out var cycle)) continue;
            // A cycle that has not resumed within 10 seconds of starting breaks the pair.
            if (ChaosPlugin.Now - cycle.Started > 10) { Break(pair); continue; }
            // Resumes 0.35 s after completion: a cycle completed at 12.0 resumes on the first tick
            // at or after 12.35.
            if (!cycle.Complete || !completedAt.TryGetValue(pair, out var done) || ChaosPlugin.Now - done < .35) continue;
            cycles.Remove(pair); completedAt.Remove(pair);
            p.Emit(new ChaosPacket { kind = "linkresume", card = pair, serial = cycle.Serial });
            p.Snapshot();
        }
    }
}

/// <summary>
/// The prefix runs first so the life count is captured before other prefixes, and the postfix hands
/// the drop to Died after Die returns.
/// </summary>
[HarmonyPatch(typeof(PlayerData), "Die")] internal static class ChaosLinkedDeathPatch {
    [HarmonyPrefix, HarmonyPriority(Priority.First)] static void Prefix(PlayerData __instance, out int __state) => __state = __instance.lifeCount.Value;
    [HarmonyPostfix] static void Postfix(PlayerData __instance, int __state) { if (ChaosPlugin.Instance) ChaosPlugin.Instance.Links.Died(__instance, __state); }
}
