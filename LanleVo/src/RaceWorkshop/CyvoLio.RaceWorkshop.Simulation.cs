/*
 * Double-precision helpers for contact and collision tests: a landing check, speed along a
 * separation axis, a capped sideways speed change, and the closest distance from a point to a
 * segment and between two segments. Distances are returned squared, which avoids a square root.
 */
using System;

namespace LanleVo.RaceWorkshop;

public static class WorkshopMath
{
    /// <summary>
    /// Counts only a non-vehicle supporting surface whose normal has a finite up part of at least
    /// 0.5. For a unit normal, that means a tilt of at most 60°.
    /// </summary>
    public static bool IsLandingContact(bool vehicle, bool supportingSurface, double upNormal)
    {
        return !vehicle && supportingSurface && !double.IsNaN(upNormal) &&
               !double.IsInfinity(upNormal) && upNormal >= .5;
    }
    // Plain double-precision vector, independent of UnityEngine.
    public struct Point
    {
        public double x,y,z;
        public Point(double x,double y,double z){this.x=x;this.y=y;this.z=z;}
        public static Point operator -(Point a, Point b){ return new Point(a.x-b.x,a.y-b.y,a.z-b.z); }
        public static Point operator +(Point a, Point b){ return new Point(a.x+b.x,a.y+b.y,a.z+b.z); }
        public static Point operator *(Point a, double t){ return new Point(a.x*t,a.y*t,a.z*t); }
    }
    public static double Dot(Point a, Point b) { return a.x*b.x+a.y*b.y+a.z*b.z; }
    static double Clamp(double n, double min, double max)
    { return Math.Max(min, Math.Min(max, n)); }
    /// <summary>
    /// Projects the relative velocity onto the offset direction and returns 0 for coincident
    /// points. Example: offset (2,0,0) and velocity (-3,1,0) give -3.
    /// </summary>
    public static double ClosingSpeed(Point offset, Point relativeVelocity)
    {
        var d = Math.Sqrt(Dot(offset, offset));
        return d<1e-9 ? 0 : Dot(offset, relativeVelocity)/d;
    }
    /// <summary>
    /// Returns only the part of the change that stays within ±cap. Example: side speed 9, impulse
    /// 3, cap 10 gives 10 − 9 = 1. Side speed 12 with the same impulse gives 0.
    /// </summary>
    public static double LateralDelta(double sideSpeed, double projection,
        double polarity, double strength, double dt, double cap)
    {
        var impulse=projection*polarity*strength*dt;
        return Clamp(sideSpeed+impulse,-cap,cap)-Clamp(sideSpeed,-cap,cap);
    }
    public static double SegmentDistanceSquared(Point p, Point a, Point b)
    {
        // t is clamped to [0,1] to stay on the segment, and a segment of near-zero length falls
        // back to point a.
        var ab=b-a; var d=Dot(ab,ab); var t=d<1e-9 ? 0 : Clamp(Dot(p-a,ab)/d,0,1);
        var c=p-(a+ab*t); return Dot(c,c);
    }
    /// <summary>
    /// Finds segment parameters s and t in [0,1]. Segments of near-zero length are treated as
    /// points, and parallel segments start from s = 0. If t leaves [0,1], it is clamped and s is
    /// recomputed against that end.
    /// </summary>
    public static double SegmentsDistanceSquared(Point p1, Point q1, Point p2, Point q2)
    {
        var u=q1-p1; var v=q2-p2; var w=p1-p2; var a=Dot(u,u); var b=Dot(u,v);
        var c=Dot(v,v); var e=Dot(v,w); double s,t;
        if (a<1e-9 && c<1e-9) return Dot(w,w);
        if (a<1e-9) { s=0; t=Clamp(e/c,0,1); }
        else
        {
            var f=Dot(u,w);
            if (c<1e-9) { t=0; s=Clamp(-f/a,0,1); }
            else
            {
                var denom=a*c-b*b;
                s=Math.Abs(denom)>1e-9 ? Clamp((b*e-f*c)/denom,0,1) : 0;
                t=(b*s+e)/c;
                if (t<0) { t=0; s=Clamp(-f/a,0,1); }
                else if (t>1) { t=1; s=Clamp((b-f)/a,0,1); }
            }
        }
        var d2=p1+u*s-(p2+v*t); return Dot(d2,d2);
    }
}
