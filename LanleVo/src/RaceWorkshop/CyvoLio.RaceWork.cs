/*
 * Holds per-round rules: modifier flags and player sets, cargo items with their own state
 * transitions, and per-driver statistics. Modifiers queue into pending fields and take effect only
 * when Begin promotes them. Begin also clears cargo, stats and cooldowns and raises epoch. End
 * switches the round off but keeps results readable, while Reset clears almost everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace LanleVo.RaceWorkshop {
public enum CargoState { Depot, Carried, Dropped, Delivered, Destroyed }
[System.Serializable] public sealed class CargoRecord {
    public int id, kind, points; public ulong origin, destination; public bool fragile;
    public CargoState state; public int owner = -1; public double pickupAt;
    public double lastImpact = -100; public float x,y,z;
    /// <summary>
    /// Only free or dropped cargo past its lockout can be claimed. Moving pickupAt one second ahead
    /// then blocks impacts and delivery for that second.
    /// </summary>
    public bool Claim(int player, double now) {
        if (player < 0 || !WorkshopRules.Finite(now) || now < pickupAt || (state != CargoState.Depot && state != CargoState.Dropped)) return false;
        state = CargoState.Carried; owner = player; pickupAt = now + 1; return true; }
    /// <summary>
    /// Fragile cargo is destroyed at 70% of destroy. With drop 4 and destroy 10 on fragile cargo,
    /// closing 3 does nothing, 5 drops it and 8 destroys it; non-fragile cargo is only dropped at
    /// 8. Hits within 0.5 s of the last accepted one are ignored.
    /// </summary>
    public bool Impact(double closing, double now, double drop, double destroy, double lockout) {
        double d = destroy*(fragile?.7:1);
        if (state!=CargoState.Carried || !WorkshopRules.Finite(closing) || !WorkshopRules.Finite(now) || now < pickupAt ||
            now-lastImpact < .5 || closing < Math.Min(drop,d)) return false;
        lastImpact = now; state = closing >= destroy*(fragile?.7:1) ? CargoState.Destroyed : CargoState.Dropped;
        owner = -1; pickupAt = now + lockout; return true;
    }
    /// <summary>
    /// Only the carrier at the matching non-zero destination can deliver, and not within the
    /// post-pickup second.
    /// </summary>
    public bool Deliver(int player, ulong depot, double now) {
        if (state != CargoState.Carried || owner != player || depot != destination || destination == 0 ||
            !WorkshopRules.Finite(now) || now < pickupAt) return false;
        state = CargoState.Delivered; owner = -1; return true; }
    /// <summary>
    /// Needs only carried state; the time value is not checked.
    /// </summary>
    public bool Drop(double now, double lockout) { if (state != CargoState.Carried) return false; state = CargoState.Dropped; owner=-1; pickupAt=now+lockout; return true; }
}
public sealed class DriverStats {
    public double longestJump, longestAir, topSpeed, hardestImpact, bestRun;
    public int stuntPoints, cargoPoints, deliveries, stunts, highlightPoints, dashes, dashHits, hitsReceived, deaths, kills, eliminations, finishes;
    public readonly HashSet<string> routes = new HashSet<string>();
}
public sealed class WorkshopRules {
    /// <summary>
    /// Pending fields wait for the next Begin. Dispenser grants are cleared by both Begin and End,
    /// and the base fields copy the roadworks and vertigo values each round started with.
    /// </summary>
    public bool rocketAll, pendingRocketAll, dispenserFlightAll, dispenserRocketAll, baseRoadworks, baseVertigo, flightAll, pendingFlightAll, active, roadworks, pendingRoadworks, vertigo, pendingVertigo;
    public int epoch, round; public bool scoreCommitted;
    public readonly Dictionary<int,CargoRecord> cargo = new Dictionary<int,CargoRecord>();
    public readonly Dictionary<int,DriverStats> stats = new Dictionary<int,DriverStats>();
    private readonly Dictionary<string,double> lastUse = new Dictionary<string,double>();
    public readonly HashSet<int> pendingFlightPlayers = new HashSet<int>(), flightPlayers = new HashSet<int>(),
        pendingRocketPlayers = new HashSet<int>(), rocketPlayers = new HashSet<int>(),
        dispenserFlightPlayers = new HashSet<int>(), dispenserRocketPlayers = new HashSet<int>(),
        dispenserVertigoPlayers = new HashSet<int>();
    public int vertigoAngle = 180;
    /// <summary>
    /// True only for the six card numbers QueueModifier acts on, and only when all three flags
    /// hold.
    /// </summary>
    public static bool CompleteModifier(int card, bool owner, bool selected, bool placing) { return (card == 7 || card == 15 || card == 16 || card == 17 || card == 18 || card == 19) && owner && selected && placing; }
    /// <summary>
    /// Returns -1 for a missing draft, an out-of-range slot or an entry outside the catalog.
    /// </summary>
    public static int DraftCatalogIndex(int slot, int[] draft, int catalogSize) {
        return draft == null || slot < 0 || slot >= draft.Length || draft[slot] < 0 || draft[slot] >= catalogSize ? -1 : draft[slot];
    }
    public static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
    public DriverStats Stats(int id) { DriverStats s; if(!stats.TryGetValue(id,out s)){s=new DriverStats(); stats[id]=s;} return s; }
    public void QueueModifier(int card, int player = -1) {
        if (card == 7) pendingRoadworks = true;
        else if (card == 15) pendingVertigo = true;
        else if (card == 16 && player >= 0) pendingFlightPlayers.Add(player);
        else if (card == 17) pendingFlightAll = true;
        else if (card == 18 && player >= 0) pendingRocketPlayers.Add(player);
        else if (card == 19) pendingRocketAll = true;
    }
    public bool CanFly(int player) { return active && (flightAll || dispenserFlightAll || flightPlayers.Contains(player) || dispenserFlightPlayers.Contains(player)); }
    public bool CanRocket(int player) {
        return active && (rocketAll || dispenserRocketAll ||
            rocketPlayers.Contains(player) || dispenserRocketPlayers.Contains(player));
    }
    /// <summary>
    /// Each pending value moves into its live field and is cleared, and all dispenser grants are
    /// dropped.
    /// </summary>
    public void Begin(int roundIndex) { epoch++; round=roundIndex; active=true; scoreCommitted=false; roadworks=pendingRoadworks; baseRoadworks=roadworks; pendingRoadworks=false;
        vertigo=pendingVertigo; baseVertigo=vertigo; pendingVertigo=false; dispenserFlightAll=dispenserRocketAll=false; dispenserFlightPlayers.Clear();
        dispenserRocketPlayers.Clear(); dispenserVertigoPlayers.Clear(); flightAll=pendingFlightAll; pendingFlightAll=false; flightPlayers.Clear();
        foreach(int player in pendingFlightPlayers) flightPlayers.Add(player); pendingFlightPlayers.Clear();
        rocketAll=pendingRocketAll; pendingRocketAll=false; rocketPlayers.Clear();
        foreach(int player in pendingRocketPlayers) rocketPlayers.Add(player); pendingRocketPlayers.Clear();
        cargo.Clear(); stats.Clear(); lastUse.Clear(); }
    /// <summary>
    /// With interval 2 and a use at 10, a call at 11 returns false and a call at 12 returns true
    /// and records 12. Refused calls leave the time unchanged.
    /// </summary>
    public bool Ready(int id, string key, double now, double interval) {
        string k = id + ":" + key; double last;
        if(!active || !Finite(now) || !Finite(interval) || interval<0 || lastUse.TryGetValue(k,out last) && now<last+interval) return false;
        lastUse[k]=now; return true;
    }
    public bool AddStunt(int id, string route, double airtime, double distance, bool clean, int cap) {
        // Bests are recorded even when no point is awarded afterwards.
        if(!active || !clean || !Finite(airtime) || !Finite(distance) || airtime<.8 || distance<5) return false; var s=Stats(id);
        s.longestJump=Math.Max(s.longestJump,distance); s.longestAir=Math.Max(s.longestAir,airtime);
        return AwardStunt(id,route,cap);
    }
    public bool AwardStunt(int id, string route, int cap) {
        // stunts counts every new route, but points stop at cap, so a cap of 0 never awards any.
        if(!active) return false; var s=Stats(id); if(!s.routes.Add(route)) return false;
        s.stunts++; if(s.stuntPoints>=cap) return false; s.stuntPoints++; return true;
    }
    /// <summary>
    /// A cap of 0 means no limit; otherwise the award is the room left under cap, floored at 0.
    /// With cap 10, 8 held and value 5, the award is 2. deliveries rises even for a zero award.
    /// </summary>
    public int DeliveryBonus(int id, int value, int cap) { var s=Stats(id); int awarded=Math.Max(0,cap==0?value:Math.Min(value,cap-s.cargoPoints)); s.cargoPoints+=awarded; s.deliveries++; return awarded; }
    public bool CommitScore() { if(scoreCommitted) return false; scoreCommitted=true; return true; }
    public CargoRecord Carrying(int player) { return cargo.Values.FirstOrDefault(c=>c.owner==player && c.state==CargoState.Carried); }
    /// <summary>
    /// Creates an empty stats entry for an unknown player.
    /// </summary>
    public int PendingBonus(int player) { var s=Stats(player); return s.stuntPoints+s.cargoPoints+s.highlightPoints; }
    /// <summary>
    /// Roadworks, base flags, pending values, cargo and stats are kept.
    /// </summary>
    public void End() { active=false; vertigo=false; dispenserFlightAll=dispenserRocketAll=false; dispenserFlightPlayers.Clear(); dispenserRocketPlayers.Clear(); dispenserVertigoPlayers.Clear(); flightAll=false; flightPlayers.Clear();
        rocketAll=false; rocketPlayers.Clear(); }
    /// <summary>
    /// epoch, round and vertigoAngle survive.
    /// </summary>
    public void Reset() { dispenserFlightAll=dispenserRocketAll=baseRoadworks=baseVertigo=false;
        dispenserFlightPlayers.Clear(); dispenserRocketPlayers.Clear(); dispenserVertigoPlayers.Clear();
        active=roadworks=pendingRoadworks=vertigo=pendingVertigo=flightAll=pendingFlightAll=rocketAll=pendingRocketAll=scoreCommitted=false; flightPlayers.Clear();
        pendingFlightPlayers.Clear(); rocketPlayers.Clear(); pendingRocketPlayers.Clear(); cargo.Clear();
        stats.Clear(); lastUse.Clear(); }
}
}
