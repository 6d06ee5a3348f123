// Stand-in for the game's race world (game assembly, namespaces World and Game.Levels, and the global zone and
// gravity classes): level tiles with their surfaces, the level definition, checkpoints, gravity shapes and the
// trigger zones that act on cars. Plain geometry only.
using System.Collections.Generic;
using System.Linq;
using Obstacles;
using Player;
using UnityEngine;
using World;

namespace World
{
    /// <summary>What a surface does to the cars on it, and how it looks.</summary>
    public class SurfaceEffects
    {
        public Material material;
        public float speedMultiplier = 1f;
    }

    /// <summary>A kind of ground (tarmac, ice, sand...).</summary>
    public class Surface : ScriptableObject
    {
        public string iconText = "";
        public SurfaceEffects effects = new SurfaceEffects();
    }

    /// <summary>The surface a tile currently has.</summary>
    public class SurfaceInfo : MonoBehaviour
    {
        public Surface surface;
    }

    /// <summary>Holds the level's known surfaces.</summary>
    public class SurfaceManager : MonoBehaviour
    {
        public static SurfaceManager instance;
        [SerializeField] Surface[] surfaces = System.Array.Empty<Surface>();
        void Awake() { instance = this; }
    }

    /// <summary>One tile of the track.</summary>
    public class LevelTileObject : MonoBehaviour
    {
        public int id;
        public Mesh nonBatchedMesh;
        SurfaceInfo _surfaceInfo;
        public SurfaceInfo SurfaceInfo => _surfaceInfo ? _surfaceInfo : _surfaceInfo = GetComponentInChildren<SurfaceInfo>(true);

        /// <summary>The tile's world bounds, and whether a mesh gave them (otherwise the transform's scale did).</summary>
        public (Bounds, bool) GetBounds()
        {
            if (!nonBatchedMesh) return (new Bounds(transform.position, transform.lossyScale), false);
            var local = nonBatchedMesh.bounds;
            return (new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, transform.lossyScale)), true);
        }
    }

    /// <summary>A sphere that pulls toward its centre: full strength inside innerRadius, fading out at outerRadius.</summary>
    public class GravityShapeSimpleSphere : MonoBehaviour
    {
        public float innerRadius = 5f, outerRadius = 10f, strength = 9.81f;
        public bool useObjectScale = true;

        internal Vector3 GravityAt(Vector3 point)
        {
            float scale = useObjectScale ? transform.lossyScale.x : 1f;
            Vector3 towards = transform.position - point;
            float distance = towards.magnitude, inner = innerRadius * scale, outer = outerRadius * scale;
            if (distance >= outer || distance < 1e-4f) return Vector3.zero;
            float weight = distance <= inner ? 1f : 1f - (distance - inner) / Mathf.Max(outer - inner, 1e-4f);
            return towards / distance * (strength * weight);
        }
    }
}

namespace Game.Levels
{
    /// <summary>A gate the racers must pass; its index orders the gates.</summary>
    public class CheckPoint : MonoBehaviour
    {
        public int index;
        public GameObject splitScreenGates;
    }

    /// <summary>The track: its tiles, start and finish lines and checkpoints.</summary>
    public class LevelDefinition : MonoBehaviour
    {
        public List<LevelTileObject> tiles = new List<LevelTileObject>();
        public GameObject startLine, finishLine;
        public List<CheckPoint> checkpoints = new List<CheckPoint>();
    }

    public class LevelManager : MonoBehaviour
    {
        public static LevelManager instance;
        public LevelDefinition levelDefinition;
        void Awake() { instance = this; }

        /// <summary>Gives every tile the surface.</summary>
        public static void SwapSurface(List<LevelTileObject> containedTiles, Surface surfaceToSwapTo, bool playEffects)
        {
            foreach (var tile in containedTiles) SwapSurface(tile, surfaceToSwapTo, playEffects);
        }
        public static void SwapSurface(LevelTileObject tile, Surface surfaceToSwapTo, bool playEffects)
        {
            if (!tile || !surfaceToSwapTo) return;
            var info = tile.SurfaceInfo ? tile.SurfaceInfo : tile.gameObject.AddComponent<SurfaceInfo>();
            info.surface = surfaceToSwapTo;
        }
    }
}

/// <summary>Gravity at a point: the world's, unless gravity spheres pull there.</summary>
public static class GravityShapesManager
{
    /// <summary>The two overloads answer separately (neither goes through the other), so a patch on both applies once per query.</summary>
    public static Vector3 GetGravityAtPoint(Vector3 point) => Gravity(point, out _);
    public static Vector3 GetGravityAtPoint(Vector3 point, out Vector3 up) => Gravity(point, out up);
    static Vector3 Gravity(Vector3 point, out Vector3 up)
    {
        Vector3 pull = Object.FindObjectsOfType<GravityShapeSimpleSphere>().Aggregate(Vector3.zero, (sum, s) => sum + s.GravityAt(point));
        Vector3 gravity = pull.sqrMagnitude > 0 ? pull : Physics.gravity;
        up = -gravity.normalized;
        return gravity;
    }
}

/// <summary>Kills the cars that enter it.</summary>
public class KillZone : MonoBehaviour
{
    public System.Action<PlayerNetworking> onKill;
    void OnTriggerEnter(Collider other)
    {
        var player = other ? other.GetComponentInParent<PlayerNetworking>() : null;
        if (!player || !player.playerInfos || player.playerInfos.isDead.Value) return;
        onKill?.Invoke(player);
        player.Die(GetComponentInParent<Obstacle>());
    }
}

/// <summary>An area that acts on the cars inside it.</summary>
public class Zone : MonoBehaviour
{
    protected static SphereCarController Car(Collider other) => other ? other.GetComponentInParent<SphereCarController>() : null;
    protected virtual void Affect(SphereCarController car) { }
    void OnTriggerEnter(Collider other) { var car = Car(other); if (car) Affect(car); }
    void OnTriggerStay(Collider other) { var car = Car(other); if (car) Affect(car); }
}

/// <summary>Brakes the cars inside it.</summary>
public class SlowDownZone : Zone
{
    public float slowFactor = .5f;
    protected override void Affect(SphereCarController car) { if (car.sphereRigidbody) car.sphereRigidbody.velocity *= Mathf.Pow(slowFactor, Time.deltaTime); }
    void OnTriggerStay(Collider other) { var car = Car(other); if (car) Affect(car); }
}

/// <summary>Keeps the cars inside it at least at minSpeed along their heading; cars that hit it too are pushed on.</summary>
public class ZoneWithMinSpeed : Zone
{
    public float minSpeed = 20f;
    protected override void Affect(SphereCarController car)
    {
        var body = car.sphereRigidbody;
        if (body && body.velocity.magnitude < minSpeed) body.velocity = (body.velocity.sqrMagnitude > 1e-4f ? body.velocity.normalized : (car.car ? car.car.forward : Vector3.forward)) * minSpeed;
    }
    void OnTriggerStay(Collider other) { var car = Car(other); if (car) Affect(car); }
    void OnCollisionEnter(Collision collision) { var car = Car(collision.collider); if (car) Affect(car); }
}

/// <summary>Throws back the cars that hit it.</summary>
public class BounceZone : MonoBehaviour
{
    public float bounceForce = 15f;
    void OnCollisionEnter(Collision collision)
    {
        var car = collision.collider ? collision.collider.GetComponentInParent<SphereCarController>() : null;
        if (!car || !car.sphereRigidbody) return;
        Vector3 normal = collision.contactCount > 0 ? collision.GetContact(0).normal : -car.sphereRigidbody.velocity.normalized;
        car.sphereRigidbody.velocity = Vector3.Reflect(car.sphereRigidbody.velocity, normal) + normal * bounceForce;
    }
}
