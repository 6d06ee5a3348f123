/*
 * Ties the racers of one tether pair together through a death. A Harmony patch on PlayerData.Die
 * calls Died, and the owner pauses its team locally and sends linkdeath. Request either breaks the
 * pair or opens a ChaosLinkCycle with a new serial and emits linkreset to each other member. Event
 * freezes the pair, and the owners of the named racers force the partner to respawn and queue a
 * wait that Tick turns into linkready or linkfail. On the host, Tick breaks pairs that stop
 * qualifying or time out, and emits linkresume once every participant has acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Player;

namespace LanleVo.ChaosSystems
{
// Host-owned lifecycle for a live pair. The current host owns the spawn commands,
// but phase advancement comes only from both racers' acknowledgements.
public sealed class ChaosLinkCycle
{
    readonly HashSet<int> participants;
    readonly HashSet<int> ready = new HashSet<int>();
    /// <summary>
    /// A is the victim; B is the first other member, or -1 when there is none.
    /// </summary>
    public readonly int Epoch, Serial, Pair, A, B;
    public readonly double Started;
    public ChaosLinkCycle(int epoch, int serial, int pair, int a, int b, double now) : this(epoch, serial, pair, a, new[] { a, b }, now) { }
    public ChaosLinkCycle(int epoch, int serial, int pair, int victim, int[] members, double now)
    {
        Epoch = epoch; Serial = serial; Pair = pair; A = victim; Started = now;
        participants = new HashSet<int>(members ?? new int[0]);
        B = participants.Where(id => id != victim).DefaultIfEmpty(-1).First();
    }
    /// <summary>
    /// Accepts only this cycle's epoch and serial, only from a participant, and returns false for a
    /// repeated acknowledgement.
    /// </summary>
    public bool Acknowledge(int epoch, int serial, int player)
        => epoch == Epoch && serial == Serial && participants.Contains(player) && ready.Add(player);
    /// <summary>
    /// Needs at least two participants, so a cycle holding only the victim never completes.
    /// </summary>
    public bool Complete => participants.Count >= 2 && ready.Count == participants.Count;
    /// <summary>
    /// Respawn only in mode 1, with a life left after the death, while the victim is resetting and
    /// its partners are available.
    /// </summary>
    public static bool ShouldRespawn(int mode, int lives, bool respawning, bool partnerAvailable)
        => mode == 1 && lives > 0 && respawning && partnerAvailable;
}

internal sealed class ChaosLinks
{
    /// <summary>
    /// Reads PlayerData's private _resettingToSpawn by reflection; when the field is absent,
    /// Resetting reports false and linked respawns fail.
    /// </summary>
    static readonly FieldInfo resetting = AccessTools.Field(typeof(PlayerData), "_resettingToSpawn");
    readonly ChaosPlugin p;
    int serial;
    /// <summary>
    /// Host's last accepted life count per racer, seeded by Begin.
    /// </summary>
    readonly Dictionary<int, int> lives = new Dictionary<int, int>();
    readonly Dictionary<int, ChaosLinkCycle> cycles = new Dictionary<int, ChaosLinkCycle>();
    readonly Dictionary<int, ChaosPacket> waiting = new Dictionary<int, ChaosPacket>();
    readonly Dictionary<int, double> waitStart = new Dictionary<int, double>();
    readonly Dictionary<int, double> completedAt = new Dictionary<int, double>();
    // Unlike ChaosRules.pausedLinks, it is indexed by racer rather than tether pair.
    readonly HashSet<int> localPause = new HashSet<int>();
    internal ChaosLinks(ChaosPlugin plugin) => p = plugin;
    internal static bool Resetting(PlayerData player)
        => player && resetting != null && (bool)resetting.GetValue(player);
    static bool Available(PlayerData player)
        => player && player.controller && !player.isDead.Value && !player.finishedRace.Value && player.lifeCount.Value > 0;
    internal void Clear() { lives.Clear(); cycles.Clear(); waiting.Clear(); waitStart.Clear(); completedAt.Clear(); localPause.Clear(); }
    internal void Begin()
    {
        Clear();
        // Seeds the higher of the racer's own life count and the game's configured count.
        foreach (var id in p.Rules.teams.Keys) { var player = ChaosPlugin.Find(id); if (player) lives[id] = Math.Max(player.lifeCount.Value, Game.GameManager.instance.networkVariables.playerLifeCount.Value); }
    }
    internal bool CanPull(int a, int b) => p.Rules.CanTether(a, b) && !localPause.Contains(a) && !localPause.Contains(b);
    internal void Died(PlayerData player, int before)
    {
        // Acts only on the owning client, and only when the count captured before Die has actually
        // dropped.
        if (!player || !player.IsOwner || !p.Rules.RoundActive || !p.Racing || player.lifeCount.Value >= before) return;
        int id = player.playerIndex.Value, pair;
        if (!p.Rules.teams.TryGetValue(id, out pair)) return;
        foreach (var member in p.Rules.teams.Where(x => x.Value == pair)) localPause.Add(member.Key);
        p.World.ForgetMotion(id);
        // card carries the new life count; active is true when the racer is respawning rather than
        // staying dead.
        p.Request(new ChaosPacket { kind = "linkdeath", player = id, card = player.lifeCount.Value, active = Resetting(player) && !player.isDead.Value });
    }
    void Break(int pair)
    {
        cycles.Remove(pair); completedAt.Remove(pair);
        p.Emit(new ChaosPacket { kind = "linkbreak", card = pair }); p.Snapshot();
    }
    internal void Request(PlayerData player, ChaosPacket packet)
    {
        int id = packet.player, pair; if (!p.Rules.teams.TryGetValue(id, out pair)) return;
        if (packet.kind == "linkdeath")
        {
            // Example: with 3 stored, a report of 2 is accepted and stored; a repeated 2, a higher
            // count or a negative one is ignored.
            int before; if (!lives.TryGetValue(id, out before) || packet.card >= before || packet.card < 0) return;
            lives[id] = packet.card;
            var members = p.Rules.teams.Where(x => x.Value == pair).Select(x => x.Key).ToArray();
            // More than two members count as linked only under LinkAll.
            bool linked = members.Length >= 2 && (p.Rules.LinkAll || members.Length == 2);
            bool othersAlive = members.Where(x => x != id).All(x => Available(ChaosPlugin.Find(x)));
            if (!linked || !ChaosLinkCycle.ShouldRespawn(p.Settings["TetherDeathMode"], packet.card, packet.active, Available(player) && othersAlive))
            { Break(pair); return; }
            // Continuation is deferred until every participant acknowledges readiness.
            int currentEpoch = p.Rules.Epoch;
            // A fresh serial replaces any earlier cycle for the pair, so acknowledgements carrying
            // the old serial are dropped by the serial check below.
            var cycle = cycles[pair] = new ChaosLinkCycle(currentEpoch, ++serial, pair, id, members, ChaosPlugin.Now); completedAt.Remove(pair);
            p.Rules.pausedLinks.Add(pair);
            foreach (var member in members.Where(x => x != id))
                p.Emit(new ChaosPacket { kind = "linkreset", player = id, other = member, card = pair, serial = cycle.Serial });
            p.Snapshot();
            return;
        }
        ChaosLinkCycle active; if (!cycles.TryGetValue(pair, out active) || packet.serial != active.Serial) return;
        if (packet.kind == "linkfail") { Break(pair); return; }
        // completedAt marks the moment the last participant acknowledged; Tick measures its resume
        // delay from it.
        if (active.Acknowledge(packet.epoch, packet.serial, id) && active.Complete) completedAt[pair] = ChaosPlugin.Now;
    }
    internal void Event(ChaosPacket packet)
    {
        var members = p.Rules.teams.Where(x => x.Value == packet.card).Select(x => x.Key).ToArray();
        if (packet.kind == "linkbreak" || packet.kind == "linkresume")
        {
            // Both break and resume unfreeze every member and drop their pending waits.
            foreach (var id in members) { localPause.Remove(id); waiting.Remove(id); waitStart.Remove(id); p.World.ForgetMotion(id); }
            if (packet.kind == "linkbreak") p.Rules.BreakPair(packet.card); else p.Rules.pausedLinks.Remove(packet.card);
            return;
        }
        p.Rules.pausedLinks.Add(packet.card);
        foreach (var id in new[] { packet.player, packet.other })
        {
            if (!p.Rules.teams.ContainsKey(id)) continue;
            p.World.ForgetMotion(id);
            var target = ChaosPlugin.Find(id);
            // Everyone freezes immediately. Only the anchor and the victim's owner
            // begin the deferred reset path; non-owning witnesses wait passively.
            if (target && target.IsOwner)
            {
                localPause.Add(id); waiting[id] = packet; waitStart[id] = ChaosPlugin.Now;
                // Failing here sends linkfail, which makes the host break the pair.
                if (!Available(target) || resetting == null) Fail(id, packet);
                else if (!Resetting(target) && id != packet.player)
                {
                    try { var controller = target.controller; var body = controller.sphereRigidbody;
                        // The flag is set before the RPC so Resetting reports true at once, and
                        // Tick sends no linkready until the flag is cleared.
                        resetting.SetValue(target, true);
                        target.ResetToSpawnServerRpc(target.LocalIndex, body.position, body.rotation,
                            controller.car.forward, body.velocity, body.angularVelocity); }
                    catch (Exception e) { p.Note("Linked respawn failed: " + e.Message); Fail(id, packet); }
                }
            }
        }
    }
    void Fail(int id, ChaosPacket packet) { waiting.Remove(id); waitStart.Remove(id); p.Request(new ChaosPacket { kind = "linkfail", player = id, serial = packet.serial }); }
    internal void Tick()
    {
        // A client may only acknowledge its own respawn. The host cannot act as a
        // surrogate for the victim, and completion requires every anchor to concur.
        if (!p.Rules.RoundActive || !p.Racing) return;
        // Iterates over a copy because Fail and the ready path remove entries.
        foreach (var pending in waiting.ToArray())
        {
            int id = pending.Key; if (!waiting.ContainsKey(id)) continue;
            var packet = pending.Value; var target = ChaosPlugin.Find(id);
            // A wait longer than 10 on the ChaosPlugin.Now clock, or an unavailable racer, fails
            // the cycle.
            if (!Available(target) || ChaosPlugin.Now - waitStart[id] > 10) Fail(id, packet);
            else if (!Resetting(target)) { waiting.Remove(id); waitStart.Remove(id); p.Request(new ChaosPacket { kind = "linkready", player = id, serial = packet.serial }); }
        }
        if (!p.IsHost) return;
        foreach (var pair in p.Rules.teams.Values.Distinct().ToArray())
        {
            var members = p.Rules.teams.Where(x => x.Value == pair).Select(x => ChaosPlugin.Find(x.Key)).ToArray();
            // Every host tick breaks any pair whose size no longer fits the linking rule or that
            // has an unavailable member, even when no cycle is open.
            if (members.Length < 2 || !p.Rules.LinkAll && members.Length != 2 || members.Any(x => !Available(x))) { Break(pair); continue; }
            ChaosLinkCycle cycle;
            if (!cycles.TryGetValue(pair, out cycle)) continue;
            // A cycle still open 10 after Started is broken whatever its acknowledgements.
            if (ChaosPlugin.Now - cycle.Started > 10) { Break(pair); continue; }
            if (!cycle.Complete) continue;
            double completion;
            // Resume waits until 0.35 has passed since completion.
            if (completedAt.TryGetValue(pair, out completion) && ChaosPlugin.Now - completion >= .35)
            {
                cycles.Remove(pair); completedAt.Remove(pair);
                p.Emit(new ChaosPacket { kind = "linkresume", card = pair, serial = cycle.Serial }); p.Snapshot();
            }
        }
    }
}

[HarmonyPatch(typeof(PlayerData), "Die")]
static class ChaosLinkedDeathPatch
{
    /// <summary>
    /// Priority.First runs this prefix before other prefixes, so __state holds the life count from
    /// before Die, which the postfix passes to Died.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] static void Prefix(PlayerData __instance, out int __state) { __state = __instance.lifeCount.Value; }
    [HarmonyPostfix] static void Postfix(PlayerData __instance, int __state) { if (ChaosPlugin.Instance) ChaosPlugin.Instance.Links.Died(__instance, __state); }
}
}
