/*
 * Decides whether a dash, a dash hit, a death or an attack credit is accepted, keyed by integer
 * player index, and remembers enough to refuse repeats. WorkshopCombatRules opens a 0.65 window
 * for each dash, in which that dash can hit each victim once; deaths count only when their serial
 * rises. WorkshopAttackCredits hands out a token per attack, and each token credits its attacker
 * once for each other victim.
 */
using System.Collections.Generic;

namespace LanleVo.RaceWorkshop;

public sealed class WorkshopCombatRules
{
    private readonly Dictionary<int,int> dashSerial = new Dictionary<int,int>();
    private readonly Dictionary<int,int> deaths = new Dictionary<int,int>();
    private readonly Dictionary<int,double> dashUntil = new Dictionary<int,double>();
    private readonly HashSet<string> hits = new HashSet<string>();
    /// <summary>
    /// Serials must rise for each player. Example: serials 1 then 3 pass, and a later 2 fails.
    /// </summary>
    public bool Dash(int player, int serial, double now)
    {
        int prior;
        if (player < 0 || serial <= 0 || !WorkshopRules.Finite(now) || (dashSerial.TryGetValue(player, out prior) && serial <= prior)) return false;
        dashSerial[player] = serial; dashUntil[player] = now + .65; return true;
    }
    /// <summary>
    /// The hit key uses the attacker's latest dash serial, so one dash hits a victim only once, but
    /// a new dash can hit that victim again. Example: a dash at 10.0 allows hits from 10.0 to
    /// 10.65.
    /// </summary>
    public bool Hit(int attacker, int victim, double now)
    {
        double until; int serial;
        return attacker >= 0 && victim >= 0 && attacker != victim && WorkshopRules.Finite(now) && dashUntil.TryGetValue(attacker, out until) && now <= until && now >= until - .65 && dashSerial.TryGetValue(attacker, out serial) && hits.Add(attacker + ":" + serial + ":" + victim);
    }
    public bool Death(int victim, int serial)
    {
        int prior;
        if (victim < 0 || serial <= 0 || (deaths.TryGetValue(victim, out prior) && serial <= prior)) return false;
        deaths[victim] = serial; return true;
    }
    public void Clear() { dashSerial.Clear(); dashUntil.Clear(); deaths.Clear(); hits.Clear(); }
}

public sealed class WorkshopAttackCredits
{
    private sealed class Attack { internal int attacker; internal string cause; internal readonly HashSet<int> victims = new HashSet<int>(); }
    private readonly Dictionary<int,Attack> attacks = new Dictionary<int,Attack>();
    private int sequence;
    /// <summary>
    /// Tokens start at 1, so a return of 0 means the attack was refused.
    /// </summary>
    public int Authorize(int attacker, string cause)
    {
        if (attacker < 0) return 0;
        var token = ++sequence;
        attacks[token] = new Attack { attacker = attacker, cause = cause };
        return token;
    }
    public bool Consume(int token, int victim, out int attacker, out string cause)
    {
        attacker = -1; cause = null;
        Attack attack;
        // A token can credit any number of different victims, but never its own attacker and never
        // the same victim twice.
        if (victim < 0 || !attacks.TryGetValue(token, out attack) || attack.attacker == victim || !attack.victims.Add(victim)) return false;
        attacker = attack.attacker; cause = attack.cause; return true;
    }
    public void Clear() { attacks.Clear(); }
}
