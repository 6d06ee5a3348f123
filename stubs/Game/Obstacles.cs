// Stand-in for the game's obstacle catalog and placed obstacles (game assembly, namespaces Obstacles.*): a plain
// catalog, weighted draft roll, spawn, placement states, tiles and surface swaps that let the plugins run; no gameplay
// of the real obstacles.
using System;
using System.Collections.Generic;
using System.Linq;
using Effects.MotionEasing;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;
using World;

namespace Obstacles
{
    /// <summary>An obstacle description's id: a GUID text that converts to and from string.</summary>
    [Serializable]
    public struct ObstacleId
    {
        public string value;
        public static implicit operator string(ObstacleId id) => id.value;
        public static implicit operator ObstacleId(string value) => new ObstacleId { value = value };
        public override string ToString() => value ?? "";
    }

    /// <summary>One member per kind of card. Spellings found in the plugins, mended to these by meaning:
    /// Block, a plain placeable obstacle (Block, Normal); Trap, a hazard that harms cars (Trap, Environment);
    /// Turret; Delete, the delete tool; Modifier, a card that changes rules or surfaces rather than placing a body
    /// (Modifier, Effect); CoinPickup; RunQualifier.</summary>
    public enum ObstacleType { Block, Trap, Turret, Delete, Modifier, CoinPickup, RunQualifier }
    public enum ObstacleRotationType { NONE, FREE, SNAP }
    public enum ObstacleBodyType { Static, RigidBody, Animated }

    public class ObstacleDescription : ScriptableObject
    {
        /// <summary>The six draft tiers, from most to least common.</summary>
        public enum ObstacleRarity { Common, Uncommon, Rare, UltraRare, Legendary, Unique }
        /// <summary>Draft weight per rarity, indexed by the rarity's value.</summary>
        static int[] obstacleRarityWeightTable = { 110, 60, 37, 25, 12, 2 };
        public ObstacleId id;
        public int maxQuantity = -1;
        public ObstacleRarity rarity;
        public ObstacleType type;
        public ObstacleRotationType rotationType;
        public ObstacleBodyType bodyBodyType;
        public ObstacleGenerationContexts.ObstacleDescriptionGenerationContext[] generationContexts = Array.Empty<ObstacleGenerationContexts.ObstacleDescriptionGenerationContext>();
        public ObstacleAffixes.ObstacleAffixDescription[] allowedAffixes = Array.Empty<ObstacleAffixes.ObstacleAffixDescription>();
        public LocalizedString displayName = new LocalizedString();
        public LocalizedString description = new LocalizedString();
        public Texture2D thumbnail;
        public Obstacle prefab;
        public bool isFullArt;
        public bool overrideBackGroundMaterial;
        public Sprite overrideBackGroundMaterialTexture;

        /// <summary>Picks one description from the pool, each weighted by its rarity's table entry.</summary>
        static ObstacleDescription GetRandomWeightedObstacleDescription(IList<ObstacleDescription> pool)
        {
            int Weight(ObstacleDescription d) => obstacleRarityWeightTable[Mathf.Clamp((int)d.rarity, 0, obstacleRarityWeightTable.Length - 1)];
            int total = pool.Sum(Weight);
            if (total <= 0) return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
            int roll = UnityEngine.Random.Range(0, total);
            foreach (var d in pool) { roll -= Weight(d); if (roll < 0) return d; }
            return pool[pool.Count - 1];
        }
        internal static ObstacleDescription RollWeighted(IList<ObstacleDescription> pool) => GetRandomWeightedObstacleDescription(pool);

        /// <summary>Spawns the prefab as a networked obstacle owned by the player, with the affix tag: placed and live when
        /// placedByPlayer, else in the player's hand.</summary>
        public Obstacle Spawn(PlayerData player, Vector3 position, Quaternion rotation, Vector3 scale, bool placedByPlayer, int affixIndex)
        {
            if (!prefab) return null;
            var obstacle = Instantiate(prefab, position, rotation);
            obstacle.transform.localScale = scale;
            obstacle.description = this;
            obstacle.affixIndex.Value = affixIndex;
            if (player) { obstacle.playerInfosIndex.Value = player.playerIndex.Value; obstacle.playerInfos = player; }
            if (placedByPlayer) obstacle.spawnState.Value = Obstacle.ObstacleState.PLACED_BY_PLAYER;
            var net = obstacle.GetComponent<NetworkObject>() ?? obstacle.gameObject.AddComponent<NetworkObject>();
            net.SpawnWithOwnership(player ? player.OwnerClientId : NetworkManager.ServerClientId);
            return obstacle;
        }
    }

    public class Obstacle : NetworkBehaviour
    {
        /// <summary>One member per state. Spellings found in the plugins, mended to these by meaning (role):
        /// PLACING_BY_PLAYER, the owner moves it (PLACING_BY_PLAYER, Placing, and Placed where the owner takes control);
        /// PLACING_BY_OTHER, another peer's view of that (PLACING_BY_OTHER, Inactive, PreGap);
        /// PLACED_BY_PLAYER, placed and live in the race (PLACED_BY_PLAYER, Placed, placed, Active, Activated, Spawned,
        /// Landed, and Moving where the placement is committed).</summary>
        public enum ObstacleState { PLACING_BY_PLAYER, PLACING_BY_OTHER, PLACED_BY_PLAYER }

        /// <summary>Points that the obstacle's attachments hang from.</summary>
        [Serializable]
        public class ObstacleAnchors
        {
            public Transform[] anchorsTransforms = Array.Empty<Transform>();
            public Obstacle owner;
            public void Init(Obstacle obstacle) => owner = obstacle;
        }

        /// <summary>Grows the obstacle from nothing to its scale after it spawns.</summary>
        class ScaleTween { public float duration = .25f, elapsed; public Vector3 scale; }

        public ObstacleDescription description;
        public ObstacleState state;
        public NetworkVariable<ObstacleState> spawnState = new NetworkVariable<ObstacleState>();
        public NetworkVariable<int> affixIndex = new NetworkVariable<int>();
        public NetworkVariable<int> playerInfosIndex = new NetworkVariable<int>(-1);
        public PlayerData playerInfos;
        public EasedPosition positionEase;
        public EasedRotation rotationEase;
        public ObstacleAnchors anchors;
        public bool canBeSurfaceSwapped = true;
        public Surface CurrentSurface { get; protected set; }
        public bool Destroyed { get; protected set; }
        public bool IsCurrentlyBeingPlaced => state != ObstacleState.PLACED_BY_PLAYER;
        Vector3 _placePosition, _placeScale = Vector3.one;
        Quaternion _placeRotation = Quaternion.identity;
        Transform _invisibleTarget;
        ScaleTween _spawnScaleTween;
        bool _inputsEnabled;

        public override void OnNetworkSpawn()
        {
            state = spawnState.Value;
            _placePosition = transform.position; _placeRotation = transform.rotation; _placeScale = transform.localScale;
            _spawnScaleTween = new ScaleTween { scale = transform.localScale };
            if (!playerInfos && Game.GameManager.instance) playerInfos = Game.GameManager.Players.FirstOrDefault(p => p && p.playerIndex.Value == playerInfosIndex.Value);
            if (playerInfos && state != ObstacleState.PLACED_BY_PLAYER) { playerInfos.currentObstacle = this; SetState(playerInfos.IsOwner ? ObstacleState.PLACING_BY_PLAYER : ObstacleState.PLACING_BY_OTHER); }
            ObstacleManager.AddToTile(this);
        }

        void Update()
        {
            var tween = _spawnScaleTween;
            if (tween == null || tween.elapsed >= tween.duration) return;
            tween.elapsed += Time.deltaTime;
            transform.localScale = tween.scale * Mathf.Clamp01(tween.elapsed / Mathf.Max(tween.duration, 1e-4f));
        }

        void SetState(ObstacleState value)
        {
            state = value;
            _inputsEnabled = value == ObstacleState.PLACING_BY_PLAYER;
        }

        /// <summary>Lets the owner steer the obstacle being placed (toward the invisible target).</summary>
        public void EnableInputs() => _inputsEnabled = IsOwner && state == ObstacleState.PLACING_BY_PLAYER;

        /// <summary>Placement is over: the obstacle is live where it stands.</summary>
        public virtual void OnPlace(bool inScene)
        {
            _placePosition = transform.position; _placeRotation = transform.rotation; _placeScale = transform.localScale;
            if (_invisibleTarget) { Destroy(_invisibleTarget.gameObject); _invisibleTarget = null; }
            PlaceObstacleClientRpc(_placePosition, _placeRotation, _placeScale);
        }
        public void PlaceObstacleClientRpc(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            transform.SetPositionAndRotation(position, rotation);
            transform.localScale = scale;
            SetState(ObstacleState.PLACED_BY_PLAYER);
        }

        /// <summary>Destroyed by a hazard or the delete tool: hidden until Respawn.</summary>
        public void Destroy() { if (!Destroyed) DestroyClientRpc(); }
        public void DestroyClientRpc() { Destroyed = true; gameObject.SetActive(false); }
        /// <summary>Back in the race after a round, as placed.</summary>
        public void Respawn()
        {
            Destroyed = false;
            gameObject.SetActive(true);
            transform.SetPositionAndRotation(_placePosition, _placeRotation);
            transform.localScale = _placeScale;
        }

        internal void SwapSurface(Surface surface) => CurrentSurface = surface;
    }

    /// <summary>The delete tool: placing it removes the obstacles inside its trigger sphere.</summary>
    public class ObstacleDelete : Obstacle
    {
        public SphereCollider triggerSphere;
        public List<Obstacle> neighboursObstacles = new List<Obstacle>();

        public void GetNeighbours()
        {
            float radius = triggerSphere ? triggerSphere.radius * Mathf.Max(transform.lossyScale.x, Mathf.Max(transform.lossyScale.y, transform.lossyScale.z)) : 1f;
            neighboursObstacles = FindObjectsOfType<Obstacle>().Where(o => o && o != this && (o.transform.position - transform.position).sqrMagnitude <= radius * radius).ToList();
        }
        public override void OnPlace(bool inScene)
        {
            base.OnPlace(inScene);
            GetNeighbours();
            foreach (var o in neighboursObstacles.ToArray()) if (o && !o.IsCurrentlyBeingPlaced) ObstacleManager.Delete(o);
            ObstacleManager.Delete(this);
        }
    }

    /// <summary>Placing it swaps the surface of the tiles and obstacles it covers.</summary>
    public class ObstacleSurfaceSwap : Obstacle
    {
        public Surface surfaceToSwapTo;
        public float radius = 5f;
        public override void OnPlace(bool inScene)
        {
            base.OnPlace(inScene);
            if (!surfaceToSwapTo) return;
            var tiles = FindObjectsOfType<LevelTileObject>().Where(t => (t.transform.position - transform.position).sqrMagnitude <= radius * radius).ToList();
            Game.Levels.LevelManager.SwapSurface(tiles, surfaceToSwapTo, true);
            var obstacles = FindObjectsOfType<Obstacle>().Where(o => o != this && o.canBeSurfaceSwapped && (o.transform.position - transform.position).sqrMagnitude <= radius * radius).ToList();
            ObstacleManager.SwapSurface(obstacles, surfaceToSwapTo);
        }
    }

    /// <summary>A checkpoint obstacle; its CheckPoint holds the gates.</summary>
    public class ObstacleCheckpoint : Obstacle
    {
        public Game.Levels.CheckPoint checkPoint;
    }

    /// <summary>A beam that reflects off surfaces; each section is a point, a direction and a size.</summary>
    public class Ray : Obstacle
    {
        public Mesh sectionMesh;
        public Transform aimTransform;
        public LayerMask hitLayers = ~0;
        public float rayRadius = .5f, rayLength = 50f;
        public int reflectionsCount;
        readonly List<Vector3> _rayPoints = new List<Vector3>(), _rayDirections = new List<Vector3>(), _raySizes = new List<Vector3>();
        public int TotalReflectionsCount => reflectionsCount + (Game.GameManager.instance ? Game.GameManager.instance.networkVariables.raysReflectionsCount.Value : 0);

        /// <summary>Traces the sections: straight ahead, reflecting off whatever it hits, up to TotalReflectionsCount times.</summary>
        protected virtual void FixedUpdate()
        {
            _rayPoints.Clear(); _rayDirections.Clear(); _raySizes.Clear();
            var aim = aimTransform ? aimTransform : transform;
            Vector3 from = aim.position, direction = aim.forward;
            for (int i = 0; i <= TotalReflectionsCount; i++)
            {
                bool hit = Physics.Raycast(from, direction, out RaycastHit info, rayLength, hitLayers, QueryTriggerInteraction.Ignore);
                float length = hit ? info.distance : rayLength;
                _rayPoints.Add(from); _rayDirections.Add(direction); _raySizes.Add(new Vector3(rayRadius, rayRadius, length));
                if (!hit) break;
                from = info.point; direction = Vector3.Reflect(direction, info.normal);
            }
        }
    }

    /// <summary>A ray that kills the cars it touches.</summary>
    public class KillRay : Ray
    {
        public bool TryToKill(PlayerNetworking player)
        {
            if (!player || !player.playerInfos || player.playerInfos.isDead.Value) return false;
            player.Die(this);
            return true;
        }
    }

    public class ObstacleManager : NetworkBehaviour
    {
        public static ObstacleManager instance;
        public ObstacleDescription[] allowedObstacleDescriptions = Array.Empty<ObstacleDescription>();
        public ObstacleDescription[] hiddenObstacleDescriptions = Array.Empty<ObstacleDescription>();
        /// <summary>Live obstacles per level tile.</summary>
        readonly Dictionary<LevelTileObject, List<Obstacle>> _tiles = new Dictionary<LevelTileObject, List<Obstacle>>();
        void Awake() { instance = this; }

        /// <summary>Draws <paramref name="count"/> distinct offers from the allowed catalog, weighted by rarity.</summary>
        public ObstacleDescription[] GetRandomObstaclesDescriptions(int count)
        {
            var pool = allowedObstacleDescriptions.Where(d => d && d.maxQuantity != 0).ToList();
            var picked = new List<ObstacleDescription>();
            while (picked.Count < count && pool.Count > 0) { var d = ObstacleDescription.RollWeighted(pool); picked.Add(d); pool.Remove(d); }
            return picked.ToArray();
        }
        public static int GetIndexFromDescription(ObstacleDescription description, bool hidden)
        {
            if (!instance || !description) return -1;
            var list = hidden ? instance.hiddenObstacleDescriptions : instance.allowedObstacleDescriptions;
            return Array.IndexOf(list, description);
        }
        public static Obstacle GetObstacleByNetworkId(ulong networkObjectId)
        {
            var manager = NetworkManager.Singleton;
            return manager && manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var net) && net ? net.GetComponent<Obstacle>() : null;
        }

        /// <summary>Removes the obstacle from the race: off its tile, despawned and destroyed.</summary>
        public static void Delete(Obstacle obstacle)
        {
            if (!obstacle) return;
            RemoveFromTile(obstacle);
            if (obstacle.IsSpawned && obstacle.IsServer) obstacle.NetworkObject.Despawn(true);
            else Destroy(obstacle.gameObject);
        }

        /// <summary>The level tile whose footprint holds the point, at any height.</summary>
        static LevelTileObject TileAt(Vector3 position)
        {
            var level = Game.Levels.LevelManager.instance;
            var tiles = level && level.levelDefinition ? level.levelDefinition.tiles : FindObjectsOfType<LevelTileObject>().ToList();
            return tiles.Where(t => t && t.GetBounds().Item1 is var b && Mathf.Abs(position.x - b.center.x) <= b.extents.x && Mathf.Abs(position.z - b.center.z) <= b.extents.z).FirstOrDefault();
        }
        public static void AddToTile(Obstacle obstacle)
        {
            var tile = instance && obstacle ? TileAt(obstacle.transform.position) : null;
            if (!tile) return;
            if (!instance._tiles.TryGetValue(tile, out var list)) instance._tiles[tile] = list = new List<Obstacle>();
            if (!list.Contains(obstacle)) list.Add(obstacle);
            obstacle.SwapSurface(tile.SurfaceInfo != null ? tile.SurfaceInfo.surface : null);
        }
        public static void RemoveFromTile(Obstacle obstacle)
        {
            if (!instance) return;
            foreach (var list in instance._tiles.Values) list.Remove(obstacle);
        }
        /// <summary>True where a sphere of the radius stands on a level tile and touches no other obstacle.</summary>
        public static bool IsObstaclePositionValidBounds(Vector3 position, float radius)
        {
            if (Game.Levels.LevelManager.instance && !TileAt(position)) return false;
            return !FindObjectsOfType<Obstacle>().Any(o => o && !o.Destroyed && !o.IsCurrentlyBeingPlaced && (o.transform.position - position).sqrMagnitude < radius * radius);
        }

        public static void SwapSurface(List<Obstacle> obstacles, Surface surface)
        {
            foreach (var obstacle in obstacles) SwapSurface(obstacle, surface);
        }
        public static void SwapSurface(Obstacle obstacle, Surface surfaceToSwapTo)
        {
            if (obstacle && obstacle.canBeSurfaceSwapped) obstacle.SwapSurface(surfaceToSwapTo);
        }
    }
}

namespace Obstacles.ObstacleAffixes
{
    public class ObstacleAffixDescription : ScriptableObject
    {
        public bool IsValid => this != ObstacleAffixManager.None;
    }

    public static class ObstacleAffixManager
    {
        public static readonly ObstacleAffixDescription None = ScriptableObject.CreateInstance<ObstacleAffixDescription>();
    }
}

namespace Obstacles.ObstacleGenerationContexts
{
    public class ObstacleDescriptionGenerationContext : ScriptableObject { }
}
