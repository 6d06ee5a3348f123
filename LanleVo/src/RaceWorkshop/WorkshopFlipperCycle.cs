/*
 * Computes a flipper's angle over one timed cycle: a 0.18 s smoothstep rise to 85 degrees, a hold,
 * an eased return, then rest.
 */
namespace LanleVo.RaceWorkshop;
using CyvoLio.ExtendedCore;
using System;

// Flipper timing seam.
public sealed class WorkshopFlipperCycle {
    public const double RiseTime=.18,MaxAngle=85;
    public readonly int serial;public readonly double start,hold,lower;
    public WorkshopFlipperCycle(int serial,double start,double hold,double lower) {
        // Accepts a serial above 0, a finite start from 0, hold from 0 to 10 and lower from 1 to
        // 10.
        if(serial<=0||!WorkshopRules.Finite(start)||start<0||!WorkshopRules.Finite(hold)||hold<0||hold>10||!WorkshopRules.Finite(lower)||lower<1||lower>10) throw new ArgumentOutOfRangeException("Invalid flipper cycle");
        this.serial=serial;this.start=start;this.hold=hold;this.lower=lower;
    }
    /// <summary>
    /// A non-finite time reads as raised, so Angle gives 85; a time before start reads as rising at
    /// angle 0.
    /// </summary>
    public FlipperPhase Phase(double now){if(!WorkshopRules.Finite(now))return FlipperPhase.Raised;double age=now-start;
        if(age<RiseTime)return FlipperPhase.Rising;if(age<RiseTime+hold)return FlipperPhase.Raised;
        if(age<RiseTime+hold+lower)return FlipperPhase.Returning;return FlipperPhase.Resting;}
    public double Angle(double now){FlipperPhase phase=Phase(now);double age=now-start;
        if(phase==FlipperPhase.Resting)return 0;if(phase==FlipperPhase.Raised)return MaxAngle;
        if(phase==FlipperPhase.Rising)return MaxAngle*Ease(age/RiseTime);
        return MaxAngle*(1-Ease((age-RiseTime-hold)/lower));}
    /// <summary>
    /// For example, at age 0.09 the value is 0.5, which eases to 0.5, giving 42.5 degrees.
    /// </summary>
    private static double Ease(double value){value=Math.Max(0,Math.Min(1,value));return value*value*(3-2*value);}
}
