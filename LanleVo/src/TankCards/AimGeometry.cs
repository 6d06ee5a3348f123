/*
 * Estimates a horizontal aiming direction in the XZ plane from a cloud of model points, with no
 * shared state between calls. BoundsDirection normalizes a bounds-center offset and falls back to
 * a fixed diagonal near the origin. BarrelAxis refines a rough direction by fitting a principal
 * axis to the points lying far ahead along it. VertexDirection points from a median center toward
 * the average of the outermost points. The last two both start from a per-axis median center and
 * return false, rather than a guess, when the shape gives no clear answer.
 */
using BepInEx;
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LanleVo.TankCards
{
    public static class AimGeometry
    {
        /// <summary>
        /// A plain three-float point; directions built here always have y set to zero, and only
        /// VertexDirection's tip carries a meaningful y.
        /// </summary>
        public struct Point { public float x, y, z; public Point(float x, float y, float z) { this.x = x; this.y = y; this.z = z; } }
        public static Point BoundsDirection(float centerX, float centerZ)
        {
            double length = Math.Sqrt(centerX * centerX + centerZ * centerZ);
            // Below 0.01 the offset is too short to give a stable direction, so a unit diagonal is
            // returned; otherwise, for example, (3, 4) has length 5 and becomes (0.6, 0, 0.8).
            if (length < .01) return new Point(.7071068f, 0f, .7071068f);
            return new Point((float)(centerX / length), 0f, (float)(centerZ / length));
        }
        // The chosen lobe is the one farthest beyond the model's own opening.
        public static bool BarrelAxis(IList<Point> points, Point rough, out Point axis)
        {
            // On every false return, axis is left equal to rough; the projections and the 0.85
            // cosine test treat rough as a unit XZ vector.
            axis = rough;
            if (points == null || points.Count < 6) return false;
            float[] xs = new float[points.Count], zs = new float[points.Count];
            for (int i = 0; i < points.Count; i++) { xs[i] = points[i].x; zs[i] = points[i].z; }
            Array.Sort(xs); Array.Sort(zs);
            // Per-axis median, averaging the two middle values when the count is even: sorted xs
            // {0, 1, 2, 10} give (1 + 2) / 2 = 1.5, so one far outlier barely moves the center.
            double centerX = (xs[(xs.Length-1)/2]+xs[xs.Length/2])*.5, centerZ = (zs[(zs.Length-1)/2]+zs[zs.Length/2])*.5;
            double maxProjection = 0;
            foreach (Point point in points) maxProjection = Math.Max(maxProjection, (point.x-centerX)*rough.x+(point.z-centerZ)*rough.z);
            // If no point lies at least 0.01 ahead of the center along rough, there is no forward
            // lobe to fit.
            if (maxProjection < .01) return false;
            var lobe = new List<Point>(); double meanX=0, meanZ=0;
            const double lobeThreshold = .50;
            foreach (Point point in points)
            {
                double projection = (point.x-centerX)*rough.x+(point.z-centerZ)*rough.z;
                // The lobe keeps points beyond half the largest forward projection: with a maximum
                // of 4, only points projecting past 2 are used.
                if (projection > maxProjection*lobeThreshold) { lobe.Add(point); meanX += point.x; meanZ += point.z; }
            }
            if (lobe.Count < 6) return false;
            meanX/=lobe.Count; meanZ/=lobe.Count;
            double sxx=0,sxz=0,szz=0;
            foreach(Point point in lobe){double x=point.x-meanX,z=point.z-meanZ;sxx+=x*x;sxz+=x*z;szz+=z*z;}
            // sxx, sxz and szz form the 2x2 scatter matrix; discriminant is the gap between its
            // eigenvalues and total is their sum, so a ratio of 0.6 needs the larger eigenvalue to
            // be at least four times the smaller ((4 - 1) / (4 + 1) = 0.6).
            double discriminant=Math.Sqrt((sxx-szz)*(sxx-szz)+4*sxz*sxz), total=sxx+szz;
            if(total<.0001 || discriminant/total<.60) return false;
            // Half of atan2(2·sxz, sxx − szz) is the angle of the principal eigenvector, which is
            // unit length as a cosine/sine pair.
            double angle=.5*Math.Atan2(2*sxz,sxx-szz); double dx=Math.Cos(angle), dz=Math.Sin(angle);
            // An eigenvector's sign is arbitrary, so it is flipped to face the same way as rough.
            if(dx*rough.x+dz*rough.z<0){dx=-dx;dz=-dz;}
            // Refuse the frequent symmetric result where the cluster centroid moves
            // backward and the principal component merely turns sideways.
            if(dx*rough.x+dz*rough.z<.85) return false;
            axis=new Point((float)dx,0f,(float)dz); return true;
        }
        // Large rim flats can outweigh the nose in an area-based centroid and
        // swing the support by ninety degrees. Use only the radial tip.
        public static bool VertexDirection(IList<Point> points, out Point direction, out Point tip)
        {
            direction = default(Point); tip = default(Point);
            if (points == null || points.Count < 6) return false;
            float[] xs = new float[points.Count], zs = new float[points.Count];
            for (int i = 0; i < points.Count; i++) { xs[i] = points[i].x; zs[i] = points[i].z; }
            Array.Sort(xs); Array.Sort(zs);
            float cx = (xs[(xs.Length-1)/2]+xs[xs.Length/2])*.5f;
            float cz = (zs[(zs.Length-1)/2]+zs[zs.Length/2])*.5f;
            double best = 0;
            // best holds the largest squared radial distance from the median center.
            foreach (Point point in points) { double r = (point.x-cx)*(point.x-cx)+(point.z-cz)*(point.z-cz); if (r > best) best = r; }
            if (best < .0001) return false;
            int count = 0; const double threshold = .94;
            foreach (Point point in points)
            {
                double r = (point.x-cx)*(point.x-cx)+(point.z-cz)*(point.z-cz);
                // The threshold applies to squared distance, so 0.94 keeps points within about 3%
                // of the maximum radius: with best = 100 (radius 10), points at radius 9.70 or
                // more count.
                if (r < best*threshold) continue;
                tip.x += point.x; tip.y += point.y; tip.z += point.z; count++;
            }
            // count is at least one, because the point that set best always passes the threshold.
            tip.x /= count; tip.y /= count; tip.z /= count;
            double length = Math.Sqrt((tip.x-cx)*(tip.x-cx)+(tip.z-cz)*(tip.z-cz));
            // Tip points spread evenly around the center can average back onto it, leaving no
            // usable direction.
            if (length < .01) return false;
            direction = new Point((float)((tip.x-cx)/length), 0f, (float)((tip.z-cz)/length));
            return true;
        }
    }
}
