/*
 * Runs four horn-fired weapons granted by cards: three drop a native obstacle behind the car and
 * one mounts a roof laser. Host config entries feed WeaponSuiteRules through Reload, and host
 * setters save and sync through the plugin; clients receive the rules as JSON in Apply. On the
 * host, FireAll checks each weapon's readiness, spawns the obstacle tagged with TemporaryAffix,
 * commits the shot and broadcasts it, while Tick keeps a laser mount for each eligible player.
 * OnSpawn attaches helper components to tagged obstacles, Event replays laser bursts, and Cleanup
 * with FinishReset removes spawned obstacles at round end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Game;
using HarmonyLib;
using Player;
using Obstacles;
using CyvoLio.Expanded;
using UnityEngine;
using UnityEngine.Localization;
using Unity.Netcode;
#pragma warning disable CS0618

namespace LanleVo.TankCards {
internal sealed class WeaponSuite {
/// <summary>
/// Index order 0 axe, 1 mine, 2 black hole, 3 laser is shared by Titles, CardIds, AssetIds,
/// cooldowns, limits and every weapon number in this class.
/// </summary>
internal static readonly string[] Titles = {"Axe Drop", "Mine Drop", "Black Hole Drop", "Roof Laser"};
internal static readonly string[] CardIds = {"d97cf2a0-3191-4d9a-8c54-516723d6f793", "d97cf2a0-3191-4d9a-8c54-516723d6f794", "d97cf2a0-3191-4d9a-8c54-516723d6f795", "d97cf2a0-3191-4d9a-8c54-516723d6f796"};
internal static readonly string[] AssetIds = {"436e87b9-43e4-4b8b-8592-29f321c255c0", "c68ee67e-4213-4716-8133-1d69dbb29eb1", "f838685b-9dcb-42e8-a85a-beabccf2150d", "e53e8d37-aa1b-4f07-826a-7db625af26b3"};
/// <summary>
/// Holds the per-player ammo and cooldown state that the HUD also reads.
/// </summary>
internal readonly WeaponSuiteRules Rules = new WeaponSuiteRules();
/// <summary>
/// Spawn writes this value into affixIndex, and IsTemporary tests for it.
/// </summary>
internal const int TemporaryAffix = -424210;
private readonly TankPlugin plugin;
private readonly ConfigEntry<int>[] cooldowns = new ConfigEntry<int>[AssetIds.Length];
private readonly ConfigEntry<int>[] limits = new ConfigEntry<int>[AssetIds.Length];
private readonly ConfigEntry<int> blackHoleSize;
private readonly ConfigEntry<int> laserWidth;
private readonly ConfigEntry<float> laserDuration;
private readonly ConfigEntry<bool> laserFriendlyFire, laserRequiresHeist;
private readonly Dictionary<LocalizedString, string> text = new Dictionary<LocalizedString, string>();
private readonly List<Obstacle> spawned = new List<Obstacle>();
private readonly List<Obstacle> retired = new List<Obstacle>();
/// <summary>
/// Maps a player index to that player's laser mount; an entry whose obstacle is destroyed counts as
/// missing.
/// </summary>
private readonly Dictionary<int, Obstacle> mounts = new Dictionary<int, Obstacle>();
/// <summary>
/// Burst end times keyed by laser object id, kept until the object gains its MountedLaser in
/// OnSpawn.
/// </summary>
private readonly Dictionary<ulong, float> pendingBursts = new Dictionary<ulong, float>();
/// <summary>
/// Earliest unscaled time of the next Tick pass, which throttles mount checks to once per second.
/// </summary>
private float mountRetry;
internal WeaponSuite(TankPlugin plugin, ConfigFile config) {
    this.plugin = plugin;
    laserDuration = config.Bind("Roof Laser", "DurationSeconds", .75f, new ConfigDescription("Seconds per horn-fired laser burst.", new AcceptableValueRange<float>(.25f, 10)));
    laserFriendlyFire = config.Bind("Roof Laser", "FriendlyFire", true, "Allow the firing player to be killed by their own reflected roof laser. Other players remain vulnerable.");
    laserRequiresHeist = config.Bind("Roof Laser", "RequiresHeist", true, "Require The Heist's global reflection modifier for roof laser reflections. Off grants at least one reflection without The Heist.");
    laserWidth = config.Bind("Roof Laser", "BeamWidthPercent", 100, new ConfigDescription("Roof laser beam thickness and hit area, percent of the native beam width. Does not change normally placed lasers.", new AcceptableValueRange<int>(25, 500)));
    blackHoleSize = config.Bind("Black Hole Drop", "SizePercent", 25, new ConfigDescription("Host-controlled dropped black hole size and attraction radius, percent of the native prefab. Does not change normally placed black holes.", new AcceptableValueRange<int>(5, 200)));
    for (int i = 0; i < 4; i++) {
        cooldowns[i] = config.Bind(Titles[i], "CooldownSeconds", 3, new ConfigDescription("Host-controlled horn weapon cooldown, whole seconds.", new AcceptableValueRange<int>(0, 10)));
        limits[i] = config.Bind(Titles[i], "AmmoPerRace", 0, new ConfigDescription("Shots/drops per player per race. 0 means unlimited. Roof Laser spends one unit per burst.", new AcceptableValueRange<int>(0, 100)));
    }
    // Reload runs here so Rules match the stored config from the start.
    Reload();
}
internal void Reload() {
    Rules.ConfigureLaser(laserDuration.Value, laserFriendlyFire.Value, laserRequiresHeist.Value, laserWidth.Value);
    Rules.SetBlackHoleSize(blackHoleSize.Value);
    for (int i = 0; i < 4; i++) Rules.Configure(i, cooldowns[i].Value, limits[i].Value);
}
/// <summary>
/// The ammo flag selects the limit or the cooldown entry, and the clamps mirror the bound ranges.
/// Calls from non-hosts change nothing.
/// </summary>
internal void Set(int weapon, bool ammo, int value) {
    if (!plugin.IsHost) return;
    if (ammo) limits[weapon].Value = Mathf.Clamp(value, 0, 100); else cooldowns[weapon].Value = Mathf.Clamp(value, 0, 10);
    Reload(); plugin.SaveAndSyncWeapons();
}
internal void SetBlackHoleSize(int value) {
    if (!plugin.IsHost) return;
    blackHoleSize.Value = Mathf.Clamp(value, 5, 200);
    Reload(); plugin.SaveAndSyncWeapons();
}
internal void SetLaser(int setting, float value) {
    if (!plugin.IsHost) return;
    // Boolean settings are true for any value above 0. For example, setting 15 with 137.6 stores
    // 138. Other setting numbers change nothing but still reload and sync.
    if (setting == 12) laserDuration.Value = Mathf.Clamp(value, .25f, 10);
    else if (setting == 13) laserFriendlyFire.Value = value > 0;
    else if (setting == 14) laserRequiresHeist.Value = value > 0;
    else if (setting == 15) laserWidth.Value = Mathf.Clamp(Mathf.RoundToInt(value), 25, 500);
    Reload(); plugin.SaveAndSyncWeapons();
}
internal void ResetSettings() {
    // These values match the defaults given to Bind in the constructor.
    laserDuration.Value = .75f; laserFriendlyFire.Value = true; laserRequiresHeist.Value = true; laserWidth.Value = 100; blackHoleSize.Value = 25;
    for (int i = 0; i < 4; i++) { cooldowns[i].Value = 3; limits[i].Value = 0; }
    Reload(); plugin.SaveAndSyncWeapons();
}
/// <summary>
/// Because this is an iterator, text is cleared on the first enumeration, not at the call. Each
/// card gets new LocalizedString keys copying the template's table references. Weapons 2 and 3 are
/// Legendary, and colors shift per index; for example, i = 3 gives (.45, .7, .35).
/// </summary>
internal IEnumerable<ObstacleDescription> CreateCards(ObstacleDescription template) {
    text.Clear();
    for (int i = 0; i < 4; i++) {
        var title = new LocalizedString {
            TableReference = template.displayName.TableReference,
            TableEntryReference = template.displayName.TableEntryReference
        };
        var body = new LocalizedString {
            TableReference = template.description.TableReference,
            TableEntryReference = template.description.TableEntryReference
        };
        text[title] = Titles[i].ToUpperInvariant();
        // Drop cards strip " Drop" from the title, so index 2 reads "Black Hole".
        text[body] = (i == 3
            ? "Mount a working laser for the next race. Horn fires a burst with host-controlled duration, beam width, self-damage and The Heist reflection requirement."
            : "For the next race, horn drops a native " + Titles[i].Replace(" Drop", "") + " behind your vehicle.")
            + " Separate host-controlled ammo and cooldown. Stacks with other horn weapons.";
        yield return plugin.MakeWeaponCard(template, CardIds[i], Titles[i], i >= 2 ? ObstacleDescription.ObstacleRarity.Legendary : ObstacleDescription.ObstacleRarity.Rare, title, body, new Color(.45f, .4f + .1f*i, .8f - .15f*i));
    }}
internal bool CustomText(LocalizedString value, out string result) { result = null; return value != null && text.TryGetValue(value, out result); }
internal string Serialize() { return JsonUtility.ToJson(Rules.Snapshot(Time.unscaledTimeAsDouble)); }
/// <summary>
/// Only non-hosts apply received state; the host keeps its own rules.
/// </summary>
internal void Apply(string json) { if (!plugin.IsHost && !string.IsNullOrEmpty(json)) Rules.Apply(JsonUtility.FromJson<SuiteState>(json), Time.unscaledTimeAsDouble); }
internal static bool IsTemporary(Obstacle obj) { return obj && obj.affixIndex.Value == TemporaryAffix; }
private ObstacleDescription Description(int weapon) {
    ObstacleManager manager = ObstacleManager.instance; if (!manager) return null;
    // Searches allowed, then hidden, descriptions for the weapon's asset id. Returns null when no
    // manager exists.
    return manager.allowedObstacleDescriptions.Concat(manager.hiddenObstacleDescriptions ?? new ObstacleDescription[0]).FirstOrDefault(delegate(ObstacleDescription x) {return x && x.id == AssetIds[weapon];});
}
internal void OnSpawn(Obstacle obj) {
    // Only tagged obstacles get helpers, each added at most once.
    if (!IsTemporary(obj)) return;
    if (obj.description && obj.description.id == AssetIds[2] && !obj.GetComponent<DroppedBlackHoleSize>())
        obj.gameObject.AddComponent<DroppedBlackHoleSize>().Init(obj);
    if (obj.description && obj.description.id == AssetIds[0] && !obj.GetComponent<AxeDropSafety>()) obj.gameObject.AddComponent<AxeDropSafety>().Init(obj);
    if (obj.description && obj.description.id == AssetIds[3] && !obj.GetComponent<MountedLaser>()) {
        MountedLaser laser = obj.gameObject.AddComponent<MountedLaser>(); laser.Init(obj);
        // Applies a burst that arrived before the mount's component existed, then drops it from
        // the pending set.
        float until; if (pendingBursts.TryGetValue(obj.NetworkObjectId, out until)) {laser.BurstUntil(until); pendingBursts.Remove(obj.NetworkObjectId);}
    }
}
internal void Tick() {
    // Host only, during an active round, and at most once per second.
    if (!plugin.IsHost || !plugin.ActiveRound || Time.unscaledTime < mountRetry) return; mountRetry = Time.unscaledTime + 1f;
    foreach (PlayerData player in GameManager.Players)
        if ((bool)player && player.controller && !ModifierImmunity.IsSuppressed(player.playerIndex.Value) && Rules.Has(player.playerIndex.Value, 3)) {
            Obstacle obj; if (mounts.TryGetValue(player.playerIndex.Value, out obj) && obj) continue;
            var pos = player.controller.car.position + player.controller.car.up*player.controller.SphereRadius;
            Obstacle created = Spawn(player, 3, pos, player.controller.car.rotation); if (created) mounts[player.playerIndex.Value] = created;
        }
}
internal void FireAll(PlayerData player) {
    if (!plugin.IsHost || !plugin.ActiveRound || !player || !player.controller || ModifierImmunity.IsSuppressed(player.playerIndex.Value)) return;
    double now = Time.unscaledTimeAsDouble;
    // Every ready weapon fires on the same horn. Commit runs only when an obstacle exists, so a
    // failed spawn costs no ammo.
    for (int weapon = 0; weapon < 4; weapon++) if (Rules.Ready(player.playerIndex.Value, weapon, now)) {
        Obstacle obj = null;
        if (weapon == 3) {
            // An existing mount is reused; a laser shot only commits and broadcasts.
            if (!mounts.TryGetValue(player.playerIndex.Value, out obj) || !obj) {
                Vector3 pos = player.controller.car.position + player.controller.car.up*player.controller.SphereRadius;
                obj = Spawn(player, weapon, pos, player.controller.car.rotation); if (obj) mounts[player.playerIndex.Value] = obj;
            }
        } else {
            SphereCarController c = player.controller;
            // The drop point is behind the car by its sphere radius plus 2 and raised 2, then cast
            // down up to 25 onto the floor layer and lifted 0.08 along the normal. With no floor
            // hit, it is lowered 2 instead.
            Vector3 spot = c.sphereRigidbody.position - c.car.forward*(c.SphereRadius + 2f) + c.car.up*2f;
            RaycastHit hit;
            if (Physics.Raycast(spot, -c.car.up, out hit, 25f, (int)GameManager.instance.floorLayer, QueryTriggerInteraction.Ignore)) spot = hit.point + hit.normal*.08f;
            else spot -= c.car.up*2f;

            // Mines go through the plugin's own spawn path.
            obj = weapon == 1
                ? plugin.SpawnDroppedMine(player, spot, c.car.up)
                : Spawn(player, weapon, spot, Quaternion.LookRotation(c.car.forward, c.car.up));
        }
        if (obj) {Rules.Commit(player.playerIndex.Value, weapon, now); plugin.BroadcastWeaponFire(player.playerIndex.Value, weapon, obj.NetworkObjectId);}
    }
}
private Obstacle Spawn(PlayerData player, int weapon, Vector3 position, Quaternion rotation) {
    ObstacleDescription desc = Description(weapon);
    if (!desc || !desc.prefab) {plugin.Note("Missing native asset for " + Titles[weapon]); return null;}
    Obstacle obj = UnityEngine.Object.Instantiate(desc.prefab);
    obj.transform.position = position; obj.transform.rotation = rotation;
    // Scales from the prefab's scale; for example, 25 percent gives one quarter.
    if (weapon == 2) obj.transform.localScale = desc.prefab.transform.localScale*(Rules.BlackHoleSizePercent/100f);
    if (weapon == 0) {
        SphereCarController c = player.controller;
        // The axe is moved farther back by a clearance distance from its measured radius,
        // replacing the position passed in.
        float radius = AxeDropSafety.Measure(obj);
        float rearDistance = AxeClearance.Distance(radius, c.SphereRadius);
        Vector3 safePosition = c.sphereRigidbody.position - c.car.forward*rearDistance + c.car.up*2f;
        RaycastHit hit;
        if (Physics.Raycast(safePosition, -c.car.up, out hit, 25f, (int)GameManager.instance.floorLayer, QueryTriggerInteraction.Ignore)) safePosition = hit.point + hit.normal*.08f;
        else safePosition -= c.car.up*2f;
        obj.transform.position = safePosition;
        plugin.Note("Axe drop clearance: radius=" + radius.ToString("0.0") + " rearDistance=" + rearDistance.ToString("0.0"));
    }
    obj.playerInfosIndex.Value = player.playerIndex.Value;
    obj.affixIndex.Value = TemporaryAffix;
    obj.state = Obstacle.ObstacleState.PLACED_BY_PLAYER;
    obj.spawnState.Value = Obstacle.ObstacleState.PLACED_BY_PLAYER;
    // Laser mounts are owned by client 0, and other weapons by the firing player's client. spawned
    // tracks everything for Cleanup.
    obj.GetComponent<NetworkObject>().SpawnWithOwnership(weapon == 3 ? 0 : player.OwnerClientId, true); spawned.Add(obj);
    plugin.Note(Titles[weapon] + " spawned: object=" + obj.NetworkObjectId + " player=" + player.playerIndex.Value + " position=" + obj.transform.position);
    return obj;
}
/// <summary>
/// Applies the packet's rules, then sets a laser burst end at now plus LaserDuration. The burst is
/// kept pending when the object or its component isn't present yet.
/// </summary>
internal void Event(Packet packet) {
    Apply(packet.extra);
    if (packet.weapon == 3) {
        NetworkManager net = NetworkManager.Singleton; NetworkObject obj;
        /* Clients reproduce a short-lived timer for snapshot-spawned mounts. */
        float until = Time.unscaledTime + Rules.LaserDuration;
        if (net && net.SpawnManager.SpawnedObjects.TryGetValue(packet.objectId, out obj)) {
            MountedLaser laser = obj.GetComponent<MountedLaser>();
            if (laser) laser.BurstUntil(until); else pendingBursts[packet.objectId] = until;
        } else pendingBursts[packet.objectId] = until;
    }
}
/// <summary>
/// When scoring, host obstacles are destroyed and retired until FinishReset; otherwise they are
/// deleted at once and FinishReset runs immediately. The tracking lists are cleared in both cases.
/// </summary>
internal void Cleanup(bool scoring) {
    if (plugin.IsHost) foreach (Obstacle obj in spawned) if (obj && obj.NetworkObject.IsSpawned) {
        if (scoring) {
            obj.Destroy(); retired.Add(obj);
        } else ObstacleManager.Delete(obj);
    }
    spawned.Clear(); mounts.Clear(); pendingBursts.Clear();
    if (!scoring) FinishReset();
}
internal void FinishReset() {
    // Only the host deletes retired obstacles that are still spawned; every peer clears the list.
    if (plugin.IsHost) foreach (Obstacle obj in retired) if (obj && obj.NetworkObject.IsSpawned) ObstacleManager.Delete(obj);
    retired.Clear();
}
}
}
