// Stand-in for Unity's physics queries (UnityEngine.PhysicsModule): casts and overlaps tested against the enabled
// colliders of the scene (boxes and spheres exactly, capsules and meshes by their local box); nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        /// <summary>The engine's built-in layers only; any other name is -1.</summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct ContactPoint
    {
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        readonly ContactPoint[] contacts;
        internal Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts) { this.collider = collider; this.relativeVelocity = relativeVelocity; this.contacts = contacts; }
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public static class Physics
    {
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        /// <summary>
        /// This is a constant here; in Unity, Physics.queriesHitTriggers is a setting that can be
        /// changed at run time.
        /// </summary>
        const bool queriesHitTriggers = true;

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits.OrderBy(h => h.distance).First() : default;
            return hits.Count > 0;
        }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Colliders that the sphere overlaps at the start of the cast are left out here. Unity's
        /// SphereCastNonAlloc reports them with distance zero and a zero point.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(Colliders(layerMask, queryTriggerInteraction).Where(c => (ClosestPoint(c, position) - position).magnitude <= radius).ToList(), results);
        // The capsule is probed as spheres along its segment, at most half a radius apart.
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt((point1 - point0).magnitude / Mathf.Max(radius * .5f, 1e-3f)));
            var found = Colliders(layerMask, queryTriggerInteraction)
                .Where(c => Enumerable.Range(0, steps + 1).Any(i => { var p = Vector3.Lerp(point0, point1, (float)i / steps); return (ClosestPoint(c, p) - p).magnitude <= radius; })).ToList();
            return Fill(found, results);
        }

        static int Fill<T>(List<T> found, T[] results) { int n = Math.Min(found.Count, results.Length); found.CopyTo(0, results, 0, n); return n; }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));

        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            var d = direction.normalized;
            foreach (var c in Colliders(layerMask, query))
                // Like the engine's casts, a collider the cast starts inside or overlapping is not hit.
                if (Intersect(c, origin, d, radius, out float distance, out Vector3 normal) && distance > 0 && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = distance, normal = normal, point = origin + d * distance - normal * radius });
            return hits;
        }

        // A sphere collider in world space: centre and radius scaled by the largest axis.
        static bool Sphere(Collider c, out Vector3 center, out float radius)
        {
            center = default; radius = 0;
            if (!(c is SphereCollider s)) return false;
            var scale = c.transform.lossyScale;
            center = c.transform.TransformPoint(s.center);
            radius = s.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            return true;
        }
        // Every other collider as a box in its local space.
        static Bounds LocalBox(Collider c)
        {
            switch (c)
            {
                case BoxCollider b: return new Bounds(b.center, b.size);
                case CapsuleCollider k:
                    var size = Vector3.one * (2 * k.radius); size[k.direction] = Mathf.Max(k.height, 2 * k.radius);
                    return new Bounds(k.center, size);
                case MeshCollider m when m.sharedMesh: return m.sharedMesh.bounds;
                default: return new Bounds(Vector3.zero, Vector3.one);
            }
        }

        static bool Intersect(Collider c, Vector3 origin, Vector3 d, float radius, out float distance, out Vector3 normal)
        {
            distance = 0; normal = -d;
            if (Sphere(c, out var center, out var r))
            {
                r += radius;
                var m = origin - center; float b = Vector3.Dot(m, d), q = Vector3.Dot(m, m) - r * r;
                if (q > 0 && b > 0) return false;
                float disc = b * b - q;
                if (disc < 0) return false;
                distance = Mathf.Max(0, -b - Mathf.Sqrt(disc));
                if (q > 0) normal = (origin + d * distance - center).normalized;
                return true;
            }
            // Slab test in the collider's local space; the cast radius widens the box on every side.
            var toLocal = c.transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), v = toLocal.MultiplyVector(d), scale = c.transform.lossyScale;
            var box = LocalBox(c);
            // Widening the box by the radius gives it square edges and corners. A sphere cast here
            // can therefore hit near an edge or corner where Unity's rounded sweep would pass by.
            box.Expand(new Vector3(2 * radius / Mathf.Max(Mathf.Abs(scale.x), 1e-6f), 2 * radius / Mathf.Max(Mathf.Abs(scale.y), 1e-6f), 2 * radius / Mathf.Max(Mathf.Abs(scale.z), 1e-6f)));
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1; float side = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(v[i]) < 1e-9f) { if (o[i] < box.min[i] || o[i] > box.max[i]) return false; continue; }
                float t1 = (box.min[i] - o[i]) / v[i], t2 = (box.max[i] - o[i]) / v[i];
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > enter) { enter = t1; axis = i; side = s; }
                exit = Mathf.Min(exit, t2);
            }
            if (enter > exit || exit < 0) return false;
            distance = Mathf.Max(0, enter);
            if (enter >= 0 && axis >= 0) { var n = Vector3.zero; n[axis] = side; normal = (c.transform.rotation * n).normalized; }
            return true;
        }

        internal static Vector3 ClosestPoint(Collider c, Vector3 position)
        {
            if (Sphere(c, out var center, out var r))
            {
                var offset = position - center;
                return offset.magnitude <= r ? position : center + offset.normalized * r;
            }
            var box = LocalBox(c);
            var local = c.transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            var clamped = new Vector3(Mathf.Clamp(local.x, box.min.x, box.max.x), Mathf.Clamp(local.y, box.min.y, box.max.y), Mathf.Clamp(local.z, box.min.z, box.max.z));
            return c.transform.TransformPoint(clamped);
        }
    }
}
