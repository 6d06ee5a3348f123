// Stand-in for UnityEngine's math value types (UnityEngine.CoreModule): Mathf, Random, Rect, Bounds and Ray.
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    /// <summary>Float math helpers. Angles for Sin/Cos/etc. are radians; the *Angle helpers use degrees.</summary>
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public const float Infinity = float.PositiveInfinity;
        public const float NegativeInfinity = float.NegativeInfinity;
        /// <summary>Smallest positive float.</summary>
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Log(float f, float p) => (float)Math.Log(f, p);
        public static float Log10(float f) => (float)Math.Log10(f);

        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);

        /// <summary>1 for zero or positive values, -1 for negative ones.</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        /// <summary>Smallest of the values, or 0 when none are given.</summary>
        public static float Min(params float[] values)
        {
            if (values == null || values.Length == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] < m) m = values[i];
            return m;
        }

        public static int Min(params int[] values)
        {
            if (values == null || values.Length == 0) return 0;
            int m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] < m) m = values[i];
            return m;
        }

        /// <summary>Largest of the values, or 0 when none are given.</summary>
        public static float Max(params float[] values)
        {
            if (values == null || values.Length == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }

        public static int Max(params int[] values)
        {
            if (values == null || values.Length == 0) return 0;
            int m = values[0];
            for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        /// <summary>Rounds to the nearest integer; halves go to the even neighbour.</summary>
        public static float Round(float f) => (float)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        /// <summary>Rounds to the nearest integer; halves go to the even neighbour.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);

        /// <summary>Linear interpolation with t clamped to [0, 1].</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

        /// <summary>Where value lies between a and b as a fraction clamped to [0, 1]; 0 when a equals b.</summary>
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        /// <summary>Moves current toward target by at most maxDelta, never overshooting.</summary>
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Sign(target - current) * maxDelta;
        }

        /// <summary>Hermite interpolation between from and to, t clamped to [0, 1].</summary>
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        /// <summary>Wraps t into [0, length).</summary>
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

        /// <summary>Bounces t back and forth between 0 and length.</summary>
        public static float PingPong(float t, float length)
        {
            t = Repeat(t, length * 2f);
            return length - Math.Abs(t - length);
        }

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);

        /// <summary>Shortest signed difference target - current in degrees, in (-180, 180].</summary>
        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            if (delta > 180f) delta -= 360f;
            return delta;
        }

        /// <summary>Interpolates angles in degrees along the shorter way, t clamped to [0, 1].</summary>
        public static float LerpAngle(float a, float b, float t)
        {
            float delta = Repeat(b - a, 360f);
            if (delta > 180f) delta -= 360f;
            return a + delta * Clamp01(t);
        }

        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float delta = DeltaAngle(current, target);
            if (-maxDelta < delta && delta < maxDelta) return target;
            return MoveTowards(current, current + delta, maxDelta);
        }
    }

    /// <summary>Shared pseudo-random source. Integer Range excludes max; float Range and value include both ends.</summary>
    public static class Random
    {
        static readonly object gate = new object();
        static System.Random source = new System.Random();

        /// <summary>Reseeds the generator so that later draws are reproducible.</summary>
        public static void InitState(int seed)
        {
            lock (gate) source = new System.Random(seed);
        }

        /// <summary>Uniform float in [0, 1], both ends included.</summary>
        public static float value
        {
            get
            {
                lock (gate) return source.Next(0x1000001) / 16777216f;
            }
        }

        /// <summary>Uniform int with min included and max excluded; min when the two are equal.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            long span = (long)maxExclusive - minInclusive;
            if (span == 0) return minInclusive;
            lock (gate)
            {
                // For reversed arguments the result lies in (max, min].
                if (span > 0) return (int)(minInclusive + source.NextInt64(span));
                return (int)(minInclusive - source.NextInt64(-span));
            }
        }

        /// <summary>Uniform float between min and max, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>Uniform point inside (or on) the unit sphere.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        /// <summary>Uniform point inside (or on) the unit circle.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var p = new Vector2(value * 2f - 1f, value * 2f - 1f);
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        /// <summary>Uniform point on the surface of the unit sphere.</summary>
        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = insideUnitSphere;
                    float sqr = p.sqrMagnitude;
                    if (sqr > 1e-6f) return p / (float)Math.Sqrt(sqr);
                }
            }
        }

        /// <summary>Uniformly distributed random rotation.</summary>
        public static Quaternion rotation
        {
            get
            {
                double u1, u2, u3;
                lock (gate) { u1 = source.NextDouble(); u2 = source.NextDouble(); u3 = source.NextDouble(); }
                double a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
                double t2 = 2 * Math.PI * u2, t3 = 2 * Math.PI * u3;
                return new Quaternion((float)(a * Math.Sin(t2)), (float)(a * Math.Cos(t2)),
                    (float)(b * Math.Sin(t3)), (float)(b * Math.Cos(t3)));
            }
        }
    }

    /// <summary>Axis-aligned 2D rectangle given by position (x, y) and size (width, height), all public fields.</summary>
    public struct Rect : IEquatable<Rect>, IFormattable
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) { x = position.x; y = position.y; width = size.x; height = size.y; }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        [JsonIgnore] public float xMin => Math.Min(x, x + width);
        [JsonIgnore] public float xMax => Math.Max(x, x + width);
        [JsonIgnore] public float yMin => Math.Min(y, y + height);
        [JsonIgnore] public float yMax => Math.Max(y, y + height);
        [JsonIgnore] public Vector2 position => new Vector2(x, y);
        [JsonIgnore] public Vector2 size => new Vector2(width, height);
        [JsonIgnore] public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);
        [JsonIgnore] public Vector2 min => new Vector2(xMin, yMin);
        [JsonIgnore] public Vector2 max => new Vector2(xMax, yMax);

        /// <summary>True when point lies inside; the min edges are included and the max edges excluded.</summary>
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        public bool Contains(Vector3 point) => Contains(new Vector2(point.x, point.y));

        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1);

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(format)) format = "F2";
            if (formatProvider == null) formatProvider = CultureInfo.InvariantCulture;
            return "(x:" + x.ToString(format, formatProvider) + ", y:" + y.ToString(format, formatProvider) + ", width:" +
                   width.ToString(format, formatProvider) + ", height:" + height.ToString(format, formatProvider) + ")";
        }
    }

    /// <summary>Axis-aligned box stored as the public fields center and extents (half the size).</summary>
    public struct Bounds : IEquatable<Bounds>, IFormattable
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        [JsonIgnore] public Vector3 size => extents * 2f;
        [JsonIgnore] public Vector3 min => center - extents;
        [JsonIgnore] public Vector3 max => center + extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        /// <summary>Grows the box to include point.</summary>
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        /// <summary>Grows the box to include another box.</summary>
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        /// <summary>Grows the size by amount along every axis (extents by half of it).</summary>
        public void Expand(float amount)
        {
            float half = amount * 0.5f;
            extents += new Vector3(half, half, half);
        }

        public void Expand(Vector3 amount) { extents += amount * 0.5f; }

        /// <summary>True when point is inside the box or on its surface.</summary>
        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public bool Intersects(Bounds other)
        {
            Vector3 lo = min, hi = max, otherLo = other.min, otherHi = other.max;
            return lo.x <= otherHi.x && hi.x >= otherLo.x && lo.y <= otherHi.y && hi.y >= otherLo.y && lo.z <= otherHi.z && hi.z >= otherLo.z;
        }

        /// <summary>The point of the box (surface or inside) nearest to point.</summary>
        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Math.Clamp(point.x, lo.x, hi.x), Math.Clamp(point.y, lo.y, hi.y), Math.Clamp(point.z, lo.z, hi.z));
        }

        /// <summary>Squared distance from point to the box; 0 when the point is inside.</summary>
        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;

        public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);

        /// <summary>
        /// Slab test of the ray against the box. On a hit, distance is how far along the ray the box is entered
        /// (0 when the ray starts inside the box).
        /// </summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            Vector3 lo = min, hi = max;
            double near = double.NegativeInfinity, far = double.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                double origin = ray.origin[axis], direction = ray.direction[axis];
                if (Math.Abs(direction) < 1e-12)
                {
                    if (origin < lo[axis] || origin > hi[axis]) { distance = 0f; return false; }
                    continue;
                }
                double t1 = (lo[axis] - origin) / direction, t2 = (hi[axis] - origin) / direction;
                if (t1 > t2) { double swap = t1; t1 = t2; t2 = swap; }
                if (t1 > near) near = t1;
                if (t2 < far) far = t2;
                if (near > far || far < 0) { distance = 0f; return false; }
            }
            distance = (float)Math.Max(0.0, near);
            return true;
        }

        public static bool operator ==(Bounds a, Bounds b) => a.center == b.center && a.extents == b.extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);

        public bool Equals(Bounds other) => center.Equals(other.center) && extents.Equals(other.extents);
        public override bool Equals(object other) => other is Bounds b && Equals(b);
        public override int GetHashCode() => center.GetHashCode() ^ (extents.GetHashCode() << 2);

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);
        public string ToString(string format, IFormatProvider formatProvider) =>
            "Center: " + center.ToString(format, formatProvider) + ", Extents: " + extents.ToString(format, formatProvider);
    }

    /// <summary>Half-line from origin along direction (normalised by the constructor).</summary>
    public struct Ray : IFormattable
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

        public Vector3 GetPoint(float distance) => origin + direction * distance;

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);
        public string ToString(string format, IFormatProvider formatProvider) =>
            "Origin: " + origin.ToString(format, formatProvider) + ", Dir: " + direction.ToString(format, formatProvider);
    }
}
