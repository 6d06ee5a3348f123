/*
 * Runs pickup stations that each hold one weapon or modifier reward, gives that reward to a player
 * who drives up to the station, and keeps every machine's copy of these holdings in step through
 * WorkshopPacket kinds. On the host, Tick drives the work: it handles deaths, rolls rewards, hands
 * them out through GiveWeapon or GiveModifier, and emits each change; Event applies those packets
 * on receivers. Modifiers from stations and from gates sit in separate maps. RebuildModifiers
 * folds both maps into the shared rule sets, leaving out players in the spent sets, which a death
 * fills and a new grant clears. Grants carry a life number that lives.Allows checks before a
 * receiver accepts them. Begin, Reset and End bracket a round, and an epoch mismatch wipes
 * leftover state.
 */
using Game;
using Obstacles;
using Player;
using System;
using System.Collections.Generic;
using System.Linq;
using LanleVo.ChaosSystems;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using CyvoLio;
using CyvoLio.PickupLifecycle;
namespace LanleVo.RaceWorkshop;

public sealed class WorkshopDispensers : MonoBehaviour
{
    /// <summary>
    /// Set in Awake from the WorkshopPlugin on the same GameObject; every host check, setting
    /// lookup and packet send goes through it.
    /// </summary>
    private WorkshopPlugin p;
    /// <summary>
    /// Keyed by the station obstacle's NetworkObjectId, so host and clients address the same
    /// station.
    /// </summary>
    private readonly Dictionary<ulong, Station> stations = new();
    /// <summary>
    /// Keyed by player index, so each player holds at most one weapon and a new grant replaces the
    /// old one.
    /// </summary>
    private readonly Dictionary<int, Weapon> weapons = new();
    /// <summary>
    /// Player index to modifier index, a position in ModifierCards rather than a card number; a
    /// later station pickup overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<int, int> modifiers = new();
    /// <summary>
    /// Same shape as modifiers but filled by gate grants and synced in "gatemods" packets, so a
    /// "dispensermods" update never wipes gate grants.
    /// </summary>
    private readonly Dictionary<int, int> gateModifiers = new();
    /// <summary>
    /// Players whose horn is currently down; Horn fires only on the press edge, not while the horn
    /// is held.
    /// </summary>
    private readonly HashSet<int> hornHeld = new();
    /// <summary>
    /// Unscaled time of each player's last accepted horn press, which starts the 0.15 s repeat
    /// window.
    /// </summary>
    private readonly Dictionary<int, float> lastHorn = new();
    /// <summary>
    /// NetworkObjectIds of obstacles spawned by weapons; the host deletes them on Reset and End,
    /// and deletes a player's lasers when that player dies.
    /// </summary>
    private readonly List<ulong> temporary = new();
    private readonly PickupLives lives = new();
    /// <summary>
    /// Players whose flight, rocket or vertigo was cancelled by a death; RebuildModifiers leaves
    /// them out until AllowModifier removes them again.
    /// </summary>
    private readonly HashSet<int> spentFlight = new();
    private readonly HashSet<int> spentRocket = new();
    private readonly HashSet<int> spentVertigo = new();
    /// <summary>
    /// Life number stamped when each player's modifier was allowed, sent beside the recipient lists
    /// so receivers can reject stale entries.
    /// </summary>
    private readonly Dictionary<int, int> flightLives = new();
    private readonly Dictionary<int, int> rocketLives = new();
    private readonly Dictionary<int, int> vertigoLives = new();
    /// <summary>
    /// -1 means no round is bound; any mismatch with the rules epoch wipes stations, weapons and
    /// modifiers.
    /// </summary>
    private int epoch = -1;
    /// <summary>
    /// Next unscaled time the host tick work may run; the 0.075 s step gives about 13 passes a
    /// second.
    /// </summary>
    private float tickAt;
    /// <summary>
    /// The index is the weapon kind: 0 to 2 are the drops, 3 the nuke and 4 the laser, matching the
    /// setting checks in CanGateWeapon.
    /// </summary>
    internal static readonly string[] WeaponNames = { "Axe Drop", "Mine Drop", "Black Hole Drop", "The Nuke", "Roof Laser" };
    /// <summary>
    /// Modifier index to card number for WorkshopPlugin.Names. RebuildModifiers treats index 0 as
    /// collector flight, 1 as flight for all, 2 as collector rocket, 3 as rocket for all, 4 as
    /// vertigo and 5 as roadworks.
    /// </summary>
    internal static readonly int[] ModifierCards = { 16, 17, 18, 19, 15, 7 };
    /// <summary>
    /// Guards both ends, so index -1 or 6 yields "Unknown modifier" instead of an index error.
    /// </summary>
    internal static string ModifierName(int index) => index < 0 || index >= ModifierCards.Length ? "Unknown modifier" : WorkshopPlugin.Names[ModifierCards[index]];
    private void Awake() => p = GetComponent<WorkshopPlugin>();

    /// <summary>
    /// Reset sets epoch to -1, so epoch is bound to the current rules epoch afterwards; otherwise
    /// the first Tick would wipe state again.
    /// </summary>
    internal void Begin()
    {
        Reset();
        epoch = p.Rules.epoch;
    }

    internal void Reset()
    {
        // The null checks matter because OnDestroy also calls this, possibly after the plugin is
        // gone; only the host deletes networked obstacles.
        if (p && p.Host) RemoveTemporary();
        stations.Clear();
        weapons.Clear();
        modifiers.Clear();
        gateModifiers.Clear();
        hornHeld.Clear();
        lastHorn.Clear();
        lives.Clear();
        spentFlight.Clear(); spentRocket.Clear(); spentVertigo.Clear();
        flightLives.Clear(); rocketLives.Clear(); vertigoLives.Clear();
        // Restores the shared rule sets and flags so no modifier outlives the round.
        if (p && p.Rules != null) ClearModifiers();
        epoch = -1;
        tickAt = 0f;
    }
    /// <summary>
    /// Unlike Reset, keeps epoch and tickAt and calls ClearModifiers without a null check, so the
    /// plugin and its rules must still exist.
    /// </summary>
    internal void End()
    {
        if (p && p.Host) RemoveTemporary();
        stations.Clear(); weapons.Clear(); modifiers.Clear(); gateModifiers.Clear(); hornHeld.Clear(); lastHorn.Clear();
        lives.Clear();
        spentFlight.Clear(); spentRocket.Clear(); spentVertigo.Clear();
        flightLives.Clear(); rocketLives.Clear(); vertigoLives.Clear();
        ClearModifiers();
    }
    private void RemoveTemporary()
    {
        // Ids whose obstacle is missing or already destroyed are skipped, and the list is emptied
        // either way.
        foreach (ulong id in temporary)
        {
            Obstacle found = WorkshopRelocate.Obstacle(id);
            if (found && !found.Destroyed) ObstacleManager.Delete(found);
        }
        temporary.Clear();
    }
    private void ClearModifiers()
    {
        WorkshopRules r = p.Rules;
        r.dispenserFlightPlayers.Clear();
        r.dispenserRocketPlayers.Clear();
        r.dispenserVertigoPlayers.Clear();
        r.dispenserFlightAll = r.dispenserRocketAll = false;
        // Roadworks and vertigo fall back to their base values only while rules are active; the
        // player sets and "all" flags are cleared in every case.
        if (r.active)
        {
            r.roadworks = r.baseRoadworks;
            r.vertigo = r.baseVertigo;
        }
    }
    /// <summary>
    /// Rebuilds the rule sets from scratch on every call, so removing a map entry is enough to end
    /// its effect. Because of Concat, a player holding both a station and a gate modifier
    /// contributes both.
    /// </summary>
    private void RebuildModifiers()
    {
        ClearModifiers();
        WorkshopRules r = p.Rules;
        foreach (var kv in modifiers.Concat(gateModifiers))
            switch (kv.Value)
            {
                case 0: if (!spentFlight.Contains(kv.Key)) r.dispenserFlightPlayers.Add(kv.Key); break;
                // The field-wide kinds add every listed player not in the spent set, whoever
                // collected them.
                case 1: foreach (PlayerData data in GameManager.Players) if (data && !spentFlight.Contains(data.playerIndex.Value)) r.dispenserFlightPlayers.Add(data.playerIndex.Value); break;
                case 2: if (!spentRocket.Contains(kv.Key)) r.dispenserRocketPlayers.Add(kv.Key); break;
                case 3: foreach (PlayerData data in GameManager.Players) if (data && !spentRocket.Contains(data.playerIndex.Value)) r.dispenserRocketPlayers.Add(data.playerIndex.Value); break;
                // The vertigo flag turns on even when every player is spent; only the per-player
                // set is filtered.
                case 4: r.vertigo = true; foreach (PlayerData data in GameManager.Players) if (data && !spentVertigo.Contains(data.playerIndex.Value)) r.dispenserVertigoPlayers.Add(data.playerIndex.Value); break;
                case 5: r.roadworks = true; break;
            }
    }
    /// <summary>
    /// Flattens sorted pairs as player then modifier index; for example, {3:1, 0:4} becomes
    /// [0,4,3,1]. WithRecipients then attaches the recipient lists.
    /// </summary>
    private void SendModifiers()
    {
        var ordered = modifiers.OrderBy(x => x.Key).ToArray();
        int[] values = new int[ordered.Length * 2];
        for (int i = 0; i < ordered.Length; i++)
        {
            values[2 * i] = ordered[i].Key;
            values[2 * i + 1] = ordered[i].Value;
        }
        p.Emit(WithRecipients(new WorkshopPacket { kind = "dispensermods", values = values }));
    }
    /// <summary>
    /// Takes the player's life count, clamped at 0 and set to 0 when the player is not found,
    /// passes it through lives.Stamp and returns the result.
    /// </summary>
    private int Life(int id) { PlayerData data = WorkshopPlugin.Player(id); return lives.Stamp(id, data ? Mathf.Max(0, data.lifeCount.Value) : 0); }
    /// <summary>
    /// Clears the spent flag and stamps a life number. Collector kinds 0 and 2 affect only the
    /// collector. Field kinds 1, 3 and 4 affect every player who is alive, still racing and
    /// accepted by lives.Allows. Kind 5 changes nothing here.
    /// </summary>
    private void AllowModifier(int collector, int kind)
    {
        if (kind == 0) { spentFlight.Remove(collector); flightLives[collector] = Life(collector); }
        if (kind == 2) { spentRocket.Remove(collector); rocketLives[collector] = Life(collector); }
        if (kind is 1 or 3 or 4) foreach (PlayerData data in GameManager.Players)
            if (data && !data.isDead.Value && !data.finishedRace.Value && lives.Allows(data.playerIndex.Value, data.lifeCount.Value))
                if (kind == 1) { spentFlight.Remove(data.playerIndex.Value); flightLives[data.playerIndex.Value] = Life(data.playerIndex.Value); }
                else if (kind == 3) { spentRocket.Remove(data.playerIndex.Value); rocketLives[data.playerIndex.Value] = Life(data.playerIndex.Value); }
                else { spentVertigo.Remove(data.playerIndex.Value); vertigoLives[data.playerIndex.Value] = Life(data.playerIndex.Value); }
    }
    /// <summary>
    /// Calls RebuildModifiers first so the arrays reflect the current maps. Each lives array runs
    /// parallel to its player array and uses a fresh Life stamp when none was stored.
    /// </summary>
    private WorkshopPacket WithRecipients(WorkshopPacket packet)
    {
        RebuildModifiers();
        packet.pickupState = true;
        packet.flightPlayers = p.Rules.dispenserFlightPlayers.ToArray();
        packet.rocketPlayers = p.Rules.dispenserRocketPlayers.ToArray();
        packet.pickupFlightLives = packet.flightPlayers.Select(id => flightLives.ContainsKey(id) ? flightLives[id] : Life(id)).ToArray();
        packet.pickupRocketLives = packet.rocketPlayers.Select(id => rocketLives.ContainsKey(id) ? rocketLives[id] : Life(id)).ToArray();
        packet.pickupVertigoPlayers = p.Rules.dispenserVertigoPlayers.ToArray();
        packet.pickupVertigoLives = packet.pickupVertigoPlayers.Select(id => vertigoLives.ContainsKey(id) ? vertigoLives[id] : Life(id)).ToArray();
        return packet;
    }
    /// <summary>
    /// Replaces the receiver's computed sets with the sender's lists, keeping only entries that
    /// lives.Allows accepts. It pairs entries by index up to the shorter array and leaves the
    /// vertigo and roadworks flags as RebuildModifiers set them.
    /// </summary>
    private void ApplyRecipients(WorkshopPacket packet)
    {
        if (!packet.pickupState) return;
        p.Rules.dispenserFlightAll = p.Rules.dispenserRocketAll = false;
        p.Rules.dispenserFlightPlayers.Clear(); p.Rules.dispenserRocketPlayers.Clear(); p.Rules.dispenserVertigoPlayers.Clear();
        if (packet.flightPlayers != null && packet.pickupFlightLives != null)
            for (int i = 0; i < Mathf.Min(packet.flightPlayers.Length, packet.pickupFlightLives.Length); i++)
                if (lives.Allows(packet.flightPlayers[i], packet.pickupFlightLives[i])) p.Rules.dispenserFlightPlayers.Add(packet.flightPlayers[i]);
        if (packet.rocketPlayers != null && packet.pickupRocketLives != null)
            for (int i = 0; i < Mathf.Min(packet.rocketPlayers.Length, packet.pickupRocketLives.Length); i++)
                if (lives.Allows(packet.rocketPlayers[i], packet.pickupRocketLives[i])) p.Rules.dispenserRocketPlayers.Add(packet.rocketPlayers[i]);
        if (packet.pickupVertigoPlayers != null && packet.pickupVertigoLives != null)
            for (int i = 0; i < Mathf.Min(packet.pickupVertigoPlayers.Length, packet.pickupVertigoLives.Length); i++)
                if (lives.Allows(packet.pickupVertigoPlayers[i], packet.pickupVertigoLives[i])) p.Rules.dispenserVertigoPlayers.Add(packet.pickupVertigoPlayers[i]);
    }
    /// <summary>
    /// When lives.Died returns false, nothing changes. Otherwise the player loses their weapon and
    /// collector-only modifiers, keeps field-wide entries in the maps, and is marked spent for all
    /// three effects until a new grant.
    /// </summary>
    internal void PlayerDied(int id, int remaining)
    {
        if (!lives.Died(id, remaining)) return;
        if (ChaosPlugin.Instance) ChaosPlugin.Instance.World.PlayerPickupDeath(id);
        weapons.Remove(id);
        if (p.Rocket) p.Rocket.ClearPersonalRocket(id);
        if (p.Flight) p.Flight.ClearPersonalFlight(id);
        if (modifiers.ContainsKey(id) && (modifiers[id] == 0 || modifiers[id] == 2)) modifiers.Remove(id);
        spentFlight.Add(id); spentRocket.Add(id); spentVertigo.Add(id);
        if (gateModifiers.ContainsKey(id) && (gateModifiers[id] == 0 || gateModifiers[id] == 2)) gateModifiers.Remove(id);
        hornHeld.Remove(id);
        lastHorn.Remove(id);
        RebuildModifiers();
    }
    internal void HostPlayerDied(int id, int remaining)
    {
        if (!p.Host) return;
        // Checked before PlayerDied, which passes the death to lives.Died, so it reflects state
        // from before this death. Tick calls this method on every pass for dead players, and only
        // an accepted death is broadcast.
        bool accepted = lives.Allows(id, remaining + 1);
        PlayerDied(id, remaining);
        if (!accepted) return;
        p.Emit(new WorkshopPacket { kind = "dispenserdeath", player = id, pickupLife = remaining });
        // Iterates over a copy because matching ids are removed from temporary inside the loop.
        foreach (ulong netId in temporary.ToArray())
        {
            Obstacle obstacle = WorkshopRelocate.Obstacle(netId);
            if (obstacle && obstacle.playerInfosIndex.Value == id && obstacle.GetComponent<LanleVo.TankCards.MountedLaser>())
            {
                if (!obstacle.Destroyed) ObstacleManager.Delete(obstacle);
                temporary.Remove(netId);
            }
        }
        // Card -1 makes receivers drop the weapon even if they missed the death packet.
        p.Emit(new WorkshopPacket { kind = "dispenserweapon", player = id, card = -1, id = -1, pickupLife = remaining });
        SendModifiers();
        // Resends the gate map in the same pair layout so receivers also lose the removed
        // collector-only gate entries.
        var staged = gateModifiers.OrderBy(x => x.Key).ToArray();
        int[] values = new int[staged.Length * 2];
        for (int i = 0; i < staged.Length; i++)
        {
            values[i * 2] = staged[i].Key;
            values[i * 2 + 1] = staged[i].Value;
        }
        p.Emit(WithRecipients(new WorkshopPacket { kind = "gatemods", values = values }));
    }

    /// <summary>
    /// Applies the same setting and TankPlugin filters as RandomReward. The last check converts the
    /// description to bool, so kinds without a loaded description are refused.
    /// </summary>
    internal bool CanGateWeapon(int kind)
    {
        if (kind < 0 || kind >= WeaponNames.Length) return false;
        if (kind == 3 && (p.Settings["WeaponDispenseNukes"] == 0 || p.Settings["WeaponDispensePlaceables"] == 0))
            return false;
        if (kind <= 2 && p.Settings["WeaponDispenseDrops"] == 0) return false;
        if (kind == 4 && (!LanleVo.TankCards.TankPlugin.Instance || LanleVo.TankCards.TankPlugin.Instance.Suite == null || !LanleVo.TankCards.TankPlugin.Instance.ActiveRound))
            return false;
        return Description(kind);
    }
    internal bool HasGateWeapons() => Enumerable.Range(0, WeaponNames.Length).Any(CanGateWeapon);
    /// <summary>
    /// A preferred kind of 0 or more is used as given but still checked with CanGateWeapon;
    /// otherwise the kind is picked at random from the allowed ones.
    /// </summary>
    internal bool GrantGateWeapon(int player, int preferred)
    {
        if (!p.Host || !p.Rules.active || !p.Racing) return false;
        PlayerData data = WorkshopPlugin.Player(player); if (!data || data.isDead.Value || data.finishedRace.Value || !lives.Allows(player, data.lifeCount.Value)) return false;
        int[] available = Enumerable.Range(0, WeaponNames.Length).Where(CanGateWeapon).ToArray(); if (available.Length == 0) return false;
        int weapon = preferred >= 0 ? preferred : available[UnityEngine.Random.Range(0, available.Length)];
        if (!CanGateWeapon(weapon)) return false;
        GiveWeapon(data, weapon); return true;
    }
    internal bool GrantGateModifier(int player, int preferred, bool rareVertigo = false)
    {
        if (!p.Host || !p.Rules.active || !p.Racing) return false;
        PlayerData data = WorkshopPlugin.Player(player); if (!data || data.isDead.Value || data.finishedRace.Value || !lives.Allows(player, data.lifeCount.Value)) return false;
        // Without a preferred index, each modifier index has a 1 in 6 chance.
        int card = preferred >= 0 ? preferred : UnityEngine.Random.Range(0, ModifierCards.Length);
        // With rareVertigo, a roll of 4 is kept only 1 time in 12; otherwise it becomes roadworks
        // (5) 1 time in 4, or else index 0 to 3. Vertigo thus ends up at 1 in 72.
        if (preferred < 0 && rareVertigo && card == 4 && UnityEngine.Random.Range(0, 12) != 0) card = UnityEngine.Random.Range(0, 4) == 0 ? 5 : UnityEngine.Random.Range(0,4);
        if (card < 0 || card >= ModifierCards.Length) return false;
        // AllowModifier runs first so the spent flags are cleared before WithRecipients rebuilds
        // the sets.
        AllowModifier(player, card); gateModifiers[player] = card;
        var staged = gateModifiers.OrderBy(x => x.Key).ToArray(); int[] values = new int[staged.Length * 2];
        for (int i = 0; i < staged.Length; i++) { values[2*i] = staged[i].Key; values[2*i+1] = staged[i].Value; }
        p.Emit(WithRecipients(new WorkshopPacket { kind = "gatemods", values = values }));
        p.Emit(new WorkshopPacket { kind = "effectnotice", text = "CHAOS GATE: " + ModifierName(card) + "\n" + (card == 1 || card == 3 || card == 4 || card == 5 ? "All players affected" : "Collector: " + data.DisplayNameRaw) });
        return true;
    }
    /// <summary>
    /// Sends a joining client every station, weapon and both modifier maps, each stamped with the
    /// current epoch so the client's Event first wipes anything older. A station's number is its
    /// remaining wait in seconds.
    /// </summary>
    internal void Welcome(ulong client)
    {
        if (!p.Host || !p.Rules.active) return;
        foreach (Station s in stations.Values) p.Send(client, new WorkshopPacket { kind = "dispenserstation", epoch = p.Rules.epoch, objectId = s.id, card = s.reward, number = Mathf.Max(0, s.next - Time.unscaledTime) });
        foreach (KeyValuePair<int, Weapon> kv in weapons) p.Send(client, new WorkshopPacket { kind = "dispenserweapon", epoch = p.Rules.epoch, player = kv.Key, card = kv.Value.kind, id = kv.Value.remaining, pickupLife = Life(kv.Key) });
        var ordered = modifiers.OrderBy(x => x.Key).ToArray(); int[] values = new int[ordered.Length * 2]; for (int i = 0; i < ordered.Length; i++) { values[2*i] = ordered[i].Key; values[2*i+1] = ordered[i].Value; }
        p.Send(client, WithRecipients(new WorkshopPacket { kind = "dispensermods", epoch = p.Rules.epoch, values = values }));
        var gated = gateModifiers.OrderBy(x => x.Key).ToArray(); int[] gv = new int[gated.Length * 2]; for (int i = 0; i < gated.Length; i++) { gv[i*2] = gated[i].Key; gv[i*2+1] = gated[i].Value; }
        p.Send(client, WithRecipients(new WorkshopPacket { kind = "gatemods", epoch = p.Rules.epoch, values = gv }));
    }
    /// <summary>
    /// Returns -1 both for unknown stations and for empty ones.
    /// </summary>
    internal int Reward(ulong id) { return stations.TryGetValue(id, out var s) ? s.reward : -1; }

    /// <summary>
    /// Runs on every machine. The epoch wipe applies everywhere, while the death scan and station
    /// work run only on the host, at most once per 0.075 s.
    /// </summary>
    internal void Tick()
    {
        if (!p || !p.Rules.active || !p.Racing) return;
        if (epoch != p.Rules.epoch) { stations.Clear(); weapons.Clear(); modifiers.Clear(); gateModifiers.Clear(); epoch = p.Rules.epoch; }
        if (!p.Host || Time.unscaledTime < tickAt) return; tickAt = Time.unscaledTime + .075f;
        foreach (PlayerData data in GameManager.Players)
            if (data && (data.isDead.Value || data.lifeCount.Value <= 0)) HostPlayerDied(data.playerIndex.Value, Mathf.Max(0,data.lifeCount.Value));
        // Kind 21 stations hand out weapons and kind 22 stations modifiers. A snapshot is taken
        // because handing out rewards emits packets while the loop runs.
        foreach (WorkshopObject obj in p.World.objects.Where(o => o && o.Placed && (o.kind == 21 || o.kind == 22)).ToArray())
        {
            ulong id = obj.obstacle.NetworkObjectId;
            // A new station starts with reward -1 and next 0, so it rolls a reward on its first
            // pass.
            if (!stations.TryGetValue(id, out Station station)) stations[id] = station = new Station { id = id, kind = obj.kind };
            HashSet<int> touching = new(); List<PlayerData> newly = new();
            // A player touches a station when within 2.25 units of a point 0.65 above its Area,
            // and must be alive, racing and accepted by lives.Allows.
            foreach (PlayerData data in GameManager.Players)
                if (data && !data.isDead.Value && !data.finishedRace.Value && lives.Allows(data.playerIndex.Value, data.lifeCount.Value) && data.controller && data.controller.sphereRigidbody && Vector3.Distance(data.controller.sphereRigidbody.position, obj.Area.position + Vector3.up * .65f) <= 2.25f)
                {
                    touching.Add(data.playerIndex.Value);
                    // Newly means the player is not already in the station's set. Only the
                    // collector is added to that set, so other players waiting at the station stay
                    // newly and can take the next reward as soon as it appears.
                    if (!station.touching.Contains(data.playerIndex.Value)) newly.Add(data);
                }
            // Drops players who left, so they count as newly again when they come back.
            station.touching.IntersectWith(touching);
            // When RandomReward finds no weapon kinds, it returns -1 and the station tries again a
            // second later.
            if (station.reward < 0 && Time.unscaledTime >= station.next)
            {
                station.reward = RandomReward(station.kind);
                if (station.reward >= 0) p.Emit(new WorkshopPacket { kind = "dispenserstation", objectId = id, card = station.reward });
                else station.next = Time.unscaledTime + 1f;
            }
            if (station.reward >= 0 && newly.Count > 0)
            {
                // When several players arrive on the same pass, the one nearest the Area wins.
                PlayerData collector = newly.OrderBy(x => Vector3.Distance(x.controller.sphereRigidbody.position, obj.Area.position)).First();
                station.touching.Add(collector.playerIndex.Value);
                int reward = station.reward;
                if (station.kind == 21) GiveWeapon(collector, reward); else GiveModifier(collector, reward);
                station.reward = -1;
                // The respawn delay in seconds comes from the setting that matches the station
                // kind.
                station.next = Time.unscaledTime + p.Settings[station.kind == 21 ? "WeaponDispenseRespawn" : "ModifierDispenseRespawn"];
                // Sends the wait as seconds remaining rather than a timestamp, because each
                // receiver adds it to its own clock.
                p.Emit(new WorkshopPacket { kind = "dispenserstation", objectId = id, card = -1, number = station.next - Time.unscaledTime });
            }
        }
        // Stations whose object was removed or unplaced drop out of the map.
        HashSet<ulong> live = new(p.World.objects.Where(o => o && o.Placed && (o.kind == 21 || o.kind == 22)).Select(o => o.obstacle.NetworkObjectId));
        foreach (ulong id in stations.Keys.Where(x => !live.Contains(x)).ToArray()) stations.Remove(id);
    }

    /// <summary>
    /// Modifier stations pick uniformly from all six indices; weapon stations pick from kinds
    /// allowed by the settings and TankPlugin that also have a description, or return -1 when none
    /// do.
    /// </summary>
    private int RandomReward(int kind)
    {
        if (kind == 22) return UnityEngine.Random.Range(0, ModifierCards.Length);
        List<int> candidates = [];
        if (p.Settings["WeaponDispenseDrops"] != 0) candidates.AddRange([0, 1, 2]);
        if (p.Settings["WeaponDispenseNukes"] != 0 && p.Settings["WeaponDispensePlaceables"] != 0) candidates.Add(3);
        if (LanleVo.TankCards.TankPlugin.Instance && LanleVo.TankCards.TankPlugin.Instance.Suite != null && LanleVo.TankCards.TankPlugin.Instance.ActiveRound) candidates.Add(4);
        candidates.RemoveAll(i => !Description(i));
        return candidates.Count == 0 ? -1 : candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }
    /// <summary>
    /// Kinds 0, 1, 2 and 4 use fixed description ids, and every other kind, including 3, uses
    /// WorkshopCardIdentity.Id(14).
    /// </summary>
    private ObstacleDescription Description(int kind)
    {
        string id = kind switch { 0 => "436e87b9-43e4-4b8b-8592-29f321c255c0", 1 => "c68ee67e-4213-4716-8133-1d69dbb29eb1", 2 => "f838685b-9dcb-42e8-a85a-beabccf2150d", 4 => "e53e8d37-aa1b-4f07-826a-7db625af26b3", _ => WorkshopCardIdentity.Id(14) };
        return p.Description(id);
    }
    /// <summary>
    /// Stores nothing locally: it removes the old entry and emits the grant, and the weapons entry
    /// is created when Event handles that packet. A uses setting of 0 means unlimited.
    /// </summary>
    private void GiveWeapon(PlayerData player, int kind)
    {
        int id = player.playerIndex.Value; int uses = p.Settings["WeaponDispenseUses"];
        weapons.Remove(id);
        p.Emit(new WorkshopPacket { kind = "dispenserweapon", player = id, card = kind, id = uses, pickupLife = Life(id) });
        p.Emit(new WorkshopPacket { kind = "notice", player = id, text = "Weapon pickup: " + WeaponNames[kind] + " (" + (uses == 0 ? "unlimited" : uses.ToString()) + " uses)" });
    }
    private void GiveModifier(PlayerData player, int kind)
    {
        // AllowModifier clears the spent flag before SendModifiers rebuilds, so a player who died
        // earlier regains the effect.
        AllowModifier(player.playerIndex.Value, kind);
        modifiers[player.playerIndex.Value] = kind;
        SendModifiers();
        p.Emit(new WorkshopPacket { kind = "effectnotice", text = "MODIFIER PICKUP: " + ModifierName(kind) + "\n" + (kind == 1 || kind == 3 || kind == 4 || kind == 5 ? "All players affected" : "Collector: " + player.DisplayNameRaw) });
    }

    /// <summary>
    /// Runs on the owning client and only sends a request; the host rechecks everything in Fire.
    /// For example, a press at 10.00 s followed by one at 10.10 s is dropped by the 0.15 s window.
    /// </summary>
    internal void Horn(Player.SphereCarController car, bool pressed)
    {
        if (!car || !car.player || !car.player.IsOwner) return;
        int player = car.player.playerIndex.Value;
        if (!pressed) { hornHeld.Remove(player); return; }
        // HashSet.Add returns false when the horn was already down, so holding it does not repeat
        // fire.
        if (!hornHeld.Add(player) || !p.Rules.active || !p.Racing || car.player.isDead.Value || car.player.finishedRace.Value) return;
        if (!weapons.ContainsKey(player)) return;
        if (lastHorn.TryGetValue(player, out float expires) && Time.unscaledTime - expires < .15f) return;
        lastHorn[player] = Time.unscaledTime;
        p.Request(new WorkshopPacket { kind = "dispenserfire", player = player });
    }
    /// <summary>
    /// Host-side check of cooldown and remaining uses; a weapon is spent only when SpawnWeapon
    /// succeeds.
    /// </summary>
    internal void Fire(PlayerData player)
    {
        if (!p.Host || !p.Rules.active || !p.Racing || !player || player.isDead.Value || player.finishedRace.Value || !player.controller) return;
        if (!weapons.TryGetValue(player.playerIndex.Value, out Weapon weapon) || Time.unscaledTime < weapon.next) return;
        if (weapon.remaining == 0 && p.Settings["WeaponDispenseUses"] != 0) return;
        if (!SpawnWeapon(player, weapon.kind)) return;
        weapon.next = Time.unscaledTime + p.Settings["WeaponDispenseCooldown"];
        // With 3 uses, shots leave 2, 1 and then 0, at which point the entry is removed and the
        // packet has active false. With unlimited uses, remaining stays 0 and active stays true.
        if (weapon.remaining > 0) weapon.remaining--;
        if (weapon.remaining == 0 && p.Settings["WeaponDispenseUses"] != 0) weapons.Remove(player.playerIndex.Value);
        p.Emit(new WorkshopPacket { kind = "dispenserweapon", player = player.playerIndex.Value, card = weapon.kind, id = weapon.remaining, pickupLife = Life(player.playerIndex.Value), active = weapon.remaining > 0 || p.Settings["WeaponDispenseUses"] == 0 });
    }
    private bool SpawnWeapon(PlayerData player, int kind)
    {
        ObstacleDescription description = Description(kind); if (!description || !description.prefab || !player.controller || !player.controller.sphereRigidbody) return false;
        // Starts SphereRadius plus 3 units behind the car and 2.5 up, then casts 30 units down
        // onto the floor layer and lifts the hit point 0.12 along the normal; on a miss it drops 2
        // units instead.
        var c = player.controller; Vector3 position = c.sphereRigidbody.position - c.car.forward * (c.SphereRadius + 3f) + c.car.up * 2.5f;
        if (Physics.Raycast(position, -c.car.up, out RaycastHit hit, 30f, (int)GameManager.instance.floorLayer, QueryTriggerInteraction.Ignore)) position = hit.point + hit.normal*0.12f; else position -= c.car.up*2f;
        // The laser is placed on the car itself, at the car position plus SphereRadius along its
        // up axis, rather than behind it.
        if (kind == 4)
        {
            LanleVo.TankCards.TankPlugin tank = LanleVo.TankCards.TankPlugin.Instance;
            if (!tank || tank.Suite == null || !tank.ActiveRound) return false;
            Obstacle laser = UnityEngine.Object.Instantiate(description.prefab);
            laser.transform.position = c.car.position + c.car.up * c.SphereRadius;
            laser.transform.rotation = c.car.rotation;
            laser.playerInfosIndex.Value = player.playerIndex.Value;
            laser.affixIndex.Value = LanleVo.TankCards.WeaponSuite.TemporaryAffix;
            laser.state = Obstacle.ObstacleState.PLACED_BY_PLAYER;
            laser.spawnState.Value = Obstacle.ObstacleState.PLACED_BY_PLAYER;
            NetworkObject no = laser.GetComponent<NetworkObject>();
            // An instance without a NetworkObject cannot be spawned, so it is destroyed and the
            // shot fails.
            if (!no) { UnityEngine.Object.Destroy(laser.gameObject); return false; }
            no.SpawnWithOwnership(0, true);
            if (!laser.GetComponent<LanleVo.TankCards.MountedLaser>()) tank.Suite.OnSpawn(laser);
            // Tracked so HostPlayerDied can delete it when the owner dies and Reset or End can
            // clean it up.
            temporary.Add(laser.NetworkObjectId);
            tank.BroadcastWeaponFire(player.playerIndex.Value, 3, laser.NetworkObjectId);
            return true;
        }
        Obstacle obstacle = description.Spawn(player, position, Quaternion.LookRotation(c.car.forward, Vector3.up), Vector3.one, true, WorkshopObject.Temporary);
        if (!obstacle) return false; temporary.Add(obstacle.NetworkObjectId); return true;
    }

    /// <summary>
    /// Applies host packets. An epoch mismatch clears everything, including lives and the spent
    /// state, which the wipe in Tick leaves alone.
    /// </summary>
    internal void Event(WorkshopPacket packet)
    {
        if (epoch != packet.epoch) { stations.Clear(); weapons.Clear(); modifiers.Clear(); gateModifiers.Clear(); lives.Clear(); spentFlight.Clear(); spentRocket.Clear(); spentVertigo.Clear(); flightLives.Clear(); rocketLives.Clear(); vertigoLives.Clear(); epoch = packet.epoch; }
        if (packet.kind == "dispenserdeath") { PlayerDied(packet.player, packet.pickupLife); return; }
        // Creates unknown stations on demand and turns the seconds-remaining value into local
        // unscaled time.
        if (packet.kind == "dispenserstation") { if (!stations.TryGetValue(packet.objectId, out Station s)) stations[packet.objectId] = s = new Station { id = packet.objectId }; s.reward = packet.card; s.next = Time.unscaledTime + Mathf.Max(0, packet.number); }
        else if (packet.kind == "dispenserweapon")
        {
            // Card -1 always removes the weapon. A grant with a life number that lives.Allows
            // rejects is ignored. Otherwise the weapon is kept when it is active, has uses left,
            // or uses are unlimited.
            if (packet.card < 0) weapons.Remove(packet.player);
            else if (!lives.Allows(packet.player, packet.pickupLife)) return;
            else if (packet.active || packet.id > 0 || (packet.id == 0 && p.Settings["WeaponDispenseUses"] == 0)) {
                weapons.TryGetValue(packet.player, out var old);
                // Keeps the previous cooldown, so a refreshed use count does not reset the fire
                // delay.
                weapons[packet.player] = new Weapon { kind = packet.card, remaining = packet.id, next = old?.next ?? 0f };
            } else weapons.Remove(packet.player);
        }
        else if (packet.kind == "gatemods")
        {
            gateModifiers.Clear();
            // Reads pairs as player then modifier index, skipping negative or out-of-range values;
            // an odd trailing value is ignored.
            if (packet.values != null) for (int i = 0; i + 1 < packet.values.Length; i += 2) if (packet.values[i] >= 0 && packet.values[i + 1] >= 0 && packet.values[i+1] < ModifierCards.Length) gateModifiers[packet.values[i]] = packet.values[i + 1];
            // ApplyRecipients runs after the rebuild so the sender's recipient lists override the
            // local result.
            RebuildModifiers(); ApplyRecipients(packet);
        }
        else if (packet.kind == "dispensermods")
        {
            modifiers.Clear();
            if (packet.values != null) for (int i = 0; i + 1 < packet.values.Length; i += 2) if (packet.values[i] >= 0 && packet.values[i + 1] >= 0 && packet.values[i + 1] < ModifierCards.Length) modifiers[packet.values[i]] = packet.values[i + 1];
            RebuildModifiers(); ApplyRecipients(packet);
        }
    }
    private void OnDestroy() => Reset();
    /// <summary>
    /// The touching set persists between ticks to detect new arrivals, and next is local unscaled
    /// time.
    /// </summary>
    private sealed class Station { internal ulong id; internal int kind; internal float next; internal int reward = -1; internal readonly HashSet<int> touching = new(); }
    /// <summary>
    /// A remaining value of 0 means either exhausted or unlimited, depending on the
    /// WeaponDispenseUses setting.
    /// </summary>
    private sealed class Weapon { internal int kind; internal int remaining; internal float next; }
}
