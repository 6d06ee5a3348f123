/*
 * Holds gate geometry and bookkeeping with no Unity types. Entered tests whether a point, padded
 * by a per-axis radius, enters an origin-centred box during one step. NormalAxis picks a box's
 * thinnest axis, Crossed tests a pass through the mid-plane, and ChaosGateState holds the set of
 * spent gate ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleVo.ChaosSystems
{
public static class ChaosGateRules
{
    public static bool Entered(double ax, double ay, double az, double bx, double by, double bz,
        double sx, double sy, double sz, double rx, double ry, double rz)
    {
        var p = new[] { ax, ay, az }; var d = new[] { bx, by, bz };
        var size = new[] { sx, sy, sz }; var radius = new[] { rx, ry, rz };
        // enter and leave bound the fraction of the step that lies inside every padded slab;
        // outside records whether the start lies outside the padded box, so a step that begins
        // inside never counts.
        double enter = 0, leave = 1; bool outside = false;
        for (int i = 0; i < 3; i++)
        {
            if (!Finite(p[i]) || !Finite(d[i]) || !Finite(size[i]) || !Finite(radius[i]) || size[i] <= 0 || radius[i] < 0) return false;
            double half = size[i] * .5 + radius[i], delta = d[i] - p[i];
            if (Math.Abs(p[i]) > half) outside = true;
            if (Math.Abs(delta) < 1E-09)
            { if (Math.Abs(p[i]) > half) return false; continue; }
            // Example: with half 1, start -3 and end 1, t1 is 0.5 and t2 is 1, so the point enters
            // halfway through the step.
            double t1 = (-half - p[i]) / delta, t2 = (half - p[i]) / delta;
            if (t1 > t2) { double tmp = t1; t1 = t2; t2 = tmp; }
            enter = Math.Max(enter, t1); leave = Math.Min(leave, t2);
            if (enter > leave) return false;
        }
        return outside && enter <= 1 && leave >= 0;
    }
    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Ties go to the earlier axis, so (1,1,2) gives 0.
    /// </summary>
    public static int NormalAxis(float x, float y, float z)
        => x <= y && x <= z ? 0 : (y <= z ? 1 : 2);

    // Return true only for a real crossing of the infinite plane through the quad.
    public static bool Crossed(double ax, double ay, double az, double bx, double by, double bz,
        double sx, double sy, double sz, int normal, double radius)
    {
        var p = new[] { ax, ay, az }; var d = new[] { bx, by, bz }; var size = new[] { sx, sy, sz };
        if (normal < 0 || normal > 2 || size[0] <= 0 || size[1] <= 0 || size[2] <= 0 || radius < 0) return false;
        double delta = p[normal] - d[normal];
        if (p[normal] < 0 == d[normal] < 0 || Math.Abs(delta) < 1E-04) return false;
        // f is the fraction at which the normal coordinate reaches zero: start -0.2 and end 0.3
        // give delta -0.5 and f 0.4.
        double f = p[normal] / delta;
        for (int v = 0; v < 3; v++) if (v != normal && Math.Abs(p[v] + (d[v] - p[v]) * f) > size[v] * .5 + radius) return false;
        return true;
    }
}

public sealed class ChaosGateState
{
    readonly HashSet<ulong> spent = new HashSet<ulong>();
    /// <summary>
    /// Returns true only the first time an id is added.
    /// </summary>
    public bool TryActivate(ulong id) => spent.Add(id);
    public bool Contains(ulong id) => spent.Contains(id);
    public ulong[] Spent() => spent.ToArray();
    public void Synchronize(ulong[] ids) { spent.Clear(); if (ids != null) foreach (var id in ids) spent.Add(id); }
    public void Clear() => spent.Clear();
}
}
