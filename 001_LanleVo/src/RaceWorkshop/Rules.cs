using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Menus.UI.Rules;
using Game;
using TMPro;

namespace LanleVo.RaceWorkshop
{
    [Serializable] public sealed class CargoRecord
    {
        public int id, kind, points, owner = -1;
        public ulong origin, destination;
        public bool fragile;
        public CargoState state;
        public double pickupAt, lastImpact = -100;
        public float x, y, z;
        public bool Claim(int player, double now)
        {
            if (player < 0 || !WorkshopRules.Finite(now) || now < pickupAt || (state != CargoState.Available && state != CargoState.Dropped)) return false;
            // After a claim, pickupAt marks a one-second grace period before drops or deliveries
            // count.
            state = CargoState.Carried; owner = player; pickupAt = now + 1; return true;
        }
        public bool Impact(double closing, double now, double drop, double destroy, double lockout)
        {
            // Fragile cargo breaks at a lower threshold.
            double limit = destroy * (fragile ? 0.7 : 1);
            // Hits are ignored during the grace or lockout, within half a second of the last hit,
            // or below both thresholds.
            if (state != CargoState.Carried || !WorkshopRules.Finite(closing) || !WorkshopRules.Finite(now) || now < pickupAt || now - lastImpact < .5 || closing < Math.Min(drop, limit)) return false;
            // With destroy 14, fragile cargo breaks at 9.8 or more; weaker hits drop it and start
            // the lockout.
            lastImpact = now; state = closing >= destroy * (fragile ? 0.7 : 1.0) ? CargoState.Destroyed : CargoState.Dropped; owner = -1; pickupAt = now + lockout; return true;
        }
        public bool Deliver(int player, ulong depot, double now)
        {
            // A destination of 0 never counts as a valid depot.
            if (state != CargoState.Carried || owner != player || depot != destination || depot == 0 || !WorkshopRules.Finite(now) || now < pickupAt) return false;
            state = CargoState.Delivered; owner = -1; return true;
        }
        public bool Drop(double now, double lockout)
        {
            if (state != CargoState.Carried) return false;
            state = CargoState.Dropped; owner = -1; pickupAt = now + lockout; return true;
        }
    }

    public sealed class WorkshopRules
    {
        public bool active, roadworks, pendingRoadworks, vertigo, pendingVertigo, scoreCommitted;
        public int epoch, round, vertigoAngle = 180;
        public readonly Dictionary<int, CargoRecord> cargo = new Dictionary<int, CargoRecord>();
        public readonly Dictionary<int, DriverStats> stats = new Dictionary<int, DriverStats>();
        readonly Dictionary<string, double> lastUse = new Dictionary<string, double>();
        public static bool CompleteModifier(int card, bool owner, bool selected, bool placing)
        {
            // Only cards 7 and 15 are modifiers; the owner must have one selected while placing.
            return (card == 7 || card == 15) && owner && selected && placing;
        }
        public static int DraftCatalogIndex(int slot, int[] draft, int catalogSize)
        {
            // Returns -1 for any slot or catalog index out of range, so callers need only check
            // for -1.
            return draft == null || slot < 0 || slot >= draft.Length || draft[slot] < 0 || draft[slot] >= catalogSize ? -1 : draft[slot];
        }
        public static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        public DriverStats Stats(int id) { if (!stats.TryGetValue(id, out var value)) stats[id] = value = new DriverStats(); return value; }
        public void QueueModifier(int card) { if (card == 7) pendingRoadworks = true; else if (card == 15) pendingVertigo = true; }
        /// <summary>
        /// The epoch grows each round so stale work from an earlier round can be told apart; queued
        /// modifiers take effect only now.
        /// </summary>
        public void Begin(int roundIndex) { epoch++; round = roundIndex; active = true; scoreCommitted = false; cargo.Clear(); stats.Clear(); lastUse.Clear(); roadworks = pendingRoadworks; pendingRoadworks = false; vertigo = pendingVertigo; pendingVertigo = false; }
        /// <summary>
        /// The cooldown is per player and per key; a successful check records its time, so checks
        /// cannot be tested without being used.
        /// </summary>
        public bool Ready(int id, string key, double now, double interval) { var all = id + ":" + key; if (!active || !Finite(now) || !Finite(interval) || interval < 0 || lastUse.TryGetValue(all, out var last) && now < last + interval) return false; lastUse[all] = now; return true; }
        public bool AddStunt(int id, string route, double airtime, double distance, bool clean, int cap)
        {
            if (!active || !clean || !Finite(airtime) || !Finite(distance) || airtime < .8 || distance < 5) return false;
            // Record the measured feat even when no point is awarded.
            var s = Stats(id); s.longestJump = Math.Max(s.longestJump, distance); s.longestAir = Math.Max(s.longestAir, airtime);
            return AwardStunt(id, route, cap);
        }
        public bool AwardStunt(int id, string route, int cap)
        {
            if (!active) return false;
            var s = Stats(id);
            // A route scores only once per player per round; repeats award nothing.
            if (!s.routes.Add(route)) return false;
            // Stunts past the cap still count toward the total but give no points.
            s.stunts++; if (s.stuntPoints >= cap) return false; s.stuntPoints++; return true;
        }
        public int DeliveryBonus(int id, int value, int cap)
        {
            // A cap of 0 means unlimited; otherwise the bonus fills up to the cap: value 3 with
            // cap 6 and 5 already held adds 1.
            var s = Stats(id); int add = Math.Max(0, cap == 0 ? value : Math.Min(value, cap - s.cargoPoints)); s.cargoPoints += add; s.deliveries++; return add;
        }
        /// <summary>
        /// Returns true just once per round, so the score is added only once.
        /// </summary>
        public bool CommitScore() { if (scoreCommitted) return false; scoreCommitted = true; return true; }
        public CargoRecord Carrying(int player) { return cargo.Values.FirstOrDefault(c => c.owner == player && c.state == CargoState.Carried); }
        /// <summary>
        /// Total round bonus from stunts, cargo and highlights.
        /// </summary>
        public int PendingBonus(int player) { var s = Stats(player); return s.stuntPoints + s.cargoPoints + s.highlightPoints; }
        /// <summary>
        /// Pending modifiers survive End but not Reset.
        /// </summary>
        public void End() { active = false; vertigo = false; }
        public void Reset() { active = roadworks = pendingRoadworks = vertigo = pendingVertigo = scoreCommitted = false; cargo.Clear(); stats.Clear(); lastUse.Clear(); }
    }
    public sealed class DriverStats
    {
        public readonly HashSet<string> routes = new HashSet<string>();
        public double longestJump, longestAir, topSpeed, hardestImpact, bestRun;
        public int stuntPoints, cargoPoints, deliveries, stunts, highlightPoints, dashes, dashHits, hitsReceived, deaths, kills, eliminations, finishes;
    }
    public sealed class WorkshopOption { public string key, title; public int value, defaultValue, min, max; public ConfigEntry<int> config; }
    internal sealed class WorkshopSettings
    {
        internal readonly List<WorkshopOption> options = new List<WorkshopOption>();
        internal WorkshopSettings(ConfigFile file)
        {
            // The order of options fixes the index layout used by Values and Apply, so new options
            // go at the end.
            Add(file, "Highlights", "Match highlights", 1, 0, 1); Add(file, "Stunts", "Stunt scoring", 1, 0, 1); Add(file, "StuntCap", "Stunt bonus cap per round", 1, 0, 20); Add(file, "FinishForStunts", "Require finish for stunt points", 0, 0, 1); Add(file, "HighlightReward", "Points per highlight award", 0, 0, 5); Add(file, "HighlightCap", "Highlight bonus cap per round", 1, 0, 20); Add(file, "CargoLightPoints", "Parcel delivery points", 1, 0, 20); Add(file, "CargoMediumPoints", "Crate delivery points", 2, 0, 20); Add(file, "CargoHeavyPoints", "Freight delivery points", 3, 0, 20); Add(file, "CargoFragileChance", "Fragile cargo chance (%)", 25, 0, 100); Add(file, "CargoFragileBonus", "Fragile cargo extra points", 1, 0, 10); Add(file, "CargoRouteMin", "Minimum delivery route (metres)", 8, 3, 40); Add(file, "CargoBonusCap", "Cargo bonus cap (0 unlimited)", 6, 0, 50); Add(file, "CargoAccel", "Acceleration penalty per weight tier (%)", 5, 0, 20); Add(file, "CargoSpeed", "Speed penalty per weight tier (%)", 3, 0, 15); Add(file, "CargoDrop", "Cargo drop closing-speed threshold", 6, 2, 30); Add(file, "CargoBreak", "Cargo destruction threshold", 14, 4, 50); Add(file, "CargoLockout", "Dropped cargo pickup lockout (seconds)", 1, 0, 5); Add(file, "RefillCount", "Dash refill amount", 1, 1, 10); Add(file, "RefillCooldown", "Dash pad cooldown (seconds)", 10, 0, 60); Add(file, "PitHold", "Pit stop hold time (seconds)", 2, 1, 10); Add(file, "PitCooldown", "Pit stop cooldown (seconds)", 15, 1, 120); Add(file, "BridgeMove", "Drawbridge movement time (seconds)", 1, 1, 10); Add(file, "BridgeOn", "Drawbridge lowered (seconds)", 6, 1, 60); Add(file, "BridgeOff", "Drawbridge raised (seconds)", 3, 1, 30); Add(file, "MoveRadius", "Relocate selection radius (metres)", 5, 1, 15); Add(file, "MoveCount", "Relocate max objects", 12, 1, 40); Add(file, "MoveOthers", "Relocate opponents' objects", 1, 0, 1); Add(file, "SpawnInterval", "Roadworks spawn interval (seconds)", 8, 1, 60); Add(file, "SpawnCount", "Roadworks objects per burst", 1, 1, 5); Add(file, "SpawnCap", "Roadworks active-object cap", 30, 1, 100); Add(file, "SpawnWarning", "Roadworks warning (seconds)", 2, 1, 10); Add(file, "SpawnPool", "Roadworks pool: hazards / safe props / both", 0, 0, 2); Add(file, "GateRoadworks", "Chaos gates can trigger roadworks", 1, 0, 1); Add(file, "GateBursts", "Gate roadworks bursts", 3, 1, 10); Add(file, "SpawnMines", "Roadworks: landmines", 1, 0, 1); Add(file, "SpawnAxes", "Roadworks: axes", 1, 0, 1); Add(file, "SpawnBlackHoles", "Roadworks: black holes", 0, 0, 1); Add(file, "SpawnRoundLimit", "Roadworks total objects per round", 200, 1, 1000); Add(file, "FlipperStrength", "Flipper launch strength", 35, 0, 80); Add(file, "FlipperHold", "Flipper raised time (seconds)", 2, 0, 10); Add(file, "FlipperReturn", "Flipper lowering time (seconds)", 1, 1, 10); Add(file, "PortalCooldown", "Portal reuse cooldown (seconds)", 1, 0, 10); Add(file, "PortalCargo", "Allow cargo through portals", 1, 0, 1); Add(file, "DuplicateRadius", "Duplicate selection radius (metres)", 5, 1, 15); Add(file, "DuplicateCount", "Duplicate max objects (including linked ends)", 12, 1, 40); Add(file, "DuplicateOthers", "Duplicate opponents' objects", 1, 0, 1); Add(file, "TrafficSeconds", "Traffic light phase (seconds)", 3, 1, 10); Add(file, "NukeRadius", "Nuke lethal blast radius (metres)", 60, 1, 200); Add(file, "NukeShockRadius", "Nuke shockwave radius (metres)", 120, 1, 500); Add(file, "NukeShockForce", "Nuke shockwave push strength", 17, 0, 50); Add(file, "DraftCard", "Guaranteed Workshop test card", 0, 0, 16);
            Reload();
        }
        void Add(ConfigFile file, string key, string title, int value, int min, int max)
        {
            options.Add(new WorkshopOption { key = key, title = title, value = value, defaultValue = value, min = min, max = max, config = file.Bind("Host Rules", key, value, new ConfigDescription(title, new AcceptableValueRange<int>(min, max))) });
        }
        /// <summary>
        /// An unknown key throws, because Find returns null.
        /// </summary>
        internal int this[string key] { get { return options.Find(o => o.key == key).value; } }
        internal void Reload() { foreach (var o in options) o.value = o.config.Value; }
        internal int[] Values() { return options.ConvertAll(o => o.value).ToArray(); }
        internal void Apply(int[] values)
        {
            // An array of the wrong length is ignored entirely; each value is clamped to its
            // option's range.
            if (values == null || values.Length != options.Count) return;
            for (int i = 0; i < values.Length; i++)
                options[i].value = Math.Max(options[i].min, Math.Min(options[i].max, values[i]));
        }
    }

    // One native game-rule slot pages through the workshop setting sections.
    public sealed class WorkshopSettingsSectionOption : GameRulesOption
    {
        internal WorkshopSettingsBrowser browser;

        /// <summary>
        /// The arrows page through sections instead of changing the rules struct.
        /// </summary>
        public override void PreviousValue(ref GameManagerNetworkVariables.CustomGameRules rules)
        {
            browser.Change(-1);
        }
        public override void NextValue(ref GameManagerNetworkVariables.CustomGameRules rules)
        {
            browser.Change(1);
        }
        public override void ValidateValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }
        public override void ApplyValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }
        public override string ValueLabel(GameManagerNetworkVariables.CustomGameRules rules) { return browser.SectionLabel; }
        /// <summary>
        /// Always reports the default value, so this slot is never shown as changed.
        /// </summary>
        public override int CompareToDefaultValue(GameManagerNetworkVariables.CustomGameRules rules) { return 0; }
        public override void UpdateNameLabel(string text) { nameLabel.text = "Settings section"; }
        public override void UpdateRules(GameManagerNetworkVariables.CustomGameRules rules) { UpdateStyle(); }
    }
}
