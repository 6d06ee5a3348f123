/*
 * Pure checks that decide whether a reported projectile contact lies close enough to the real
 * position for its speed.
 */
using System;
namespace CyvoLio.ExtendedCore;
/// <summary>Pure projectile contact predicates.</summary>
public static class ContactRules
{
    public static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
    /// <summary>
    /// The allowance is 2 plus half the speed, capped at 20. Speed 10 gives 7, and speed 40 would
    /// give 22 but is capped to 20. A negative or non-finite speed gives -1, which Plausible always
    /// rejects.
    /// </summary>
    public static double Allowance(double speed)=>!Finite(speed)||speed<0?-1:Math.Min(20,2+speed*.5);
    public static bool Plausible(double distanceSquared,double speed){double allowance=Allowance(speed);return Finite(distanceSquared)&&distanceSquared>=0&&allowance>=0&&distanceSquared<=allowance*allowance;}
}
