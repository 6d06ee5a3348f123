// Stand-in for the game's obstacle catalog and placed obstacles (game assembly, namespaces Obstacles.*): a plain
// catalog, draft roll and spawn that let the plugins run; no gameplay of the real obstacles.
using System;
using System.Collections.Generic;
using System.Linq;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;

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

    public enum ObstacleType { Trap, Block, Terrain, Launcher, Turret, Delete, Modifier, RunQualifier }

    public class ObstacleDescription : ScriptableObject
    {
        public enum ObstacleRarity { Common, Uncommon, Rare, Epic, Legendary, UltraRare }
        public ObstacleId id;
        public int maxQuantity = -1;
        public ObstacleRarity rarity;
        public ObstacleType type;
        public ObstacleGenerationContexts.ObstacleDescriptionGenerationContext[] generationContexts = Array.Empty<ObstacleGenerationContexts.ObstacleDescriptionGenerationContext>();
        public ObstacleAffixes.ObstacleAffixDescription[] allowedAffixes = Array.Empty<ObstacleAffixes.ObstacleAffixDescription>();
        public LocalizedString displayName = new LocalizedString();
        public LocalizedString description = new LocalizedString();
        public Texture2D thumbnail;
        public GameObject prefab;
        public bool isFullArt;
        public bool overrideBackGroundMaterial;
        public Sprite overrideBackGroundMaterialTexture;

        /// <summary>Spawns the prefab as a networked obstacle owned by the player, with the affix tag.</summary>
        public Obstacle Spawn(PlayerData player, Vector3 position, Quaternion rotation, Vector3 scale, bool placedByPlayer, int affixIndex)
        {
            if (!prefab) return null;
            var go = Instantiate(prefab, position, rotation);
            go.transform.localScale = scale;
            var obstacle = go.GetComponent<Obstacle>();
            if (!obstacle) { Destroy(go); return null; }
            obstacle.description = this;
            obstacle.affixIndex.Value = affixIndex;
            if (player) obstacle.playerInfosIndex.Value = player.playerIndex.Value;
            var net = go.GetComponent<NetworkObject>() ?? go.AddComponent<NetworkObject>();
            net.SpawnWithOwnership(player ? player.OwnerClientId : NetworkManager.ServerClientId);
            return obstacle;
        }
    }

    public class Obstacle : NetworkBehaviour
    {
        public enum ObstacleState { PLACING_BY_PLAYER, PLACING_BY_OTHER, PLACED_BY_PLAYER }
        public ObstacleDescription description;
        public ObstacleState state;
        public NetworkVariable<int> affixIndex = new NetworkVariable<int>();
        public NetworkVariable<int> playerInfosIndex = new NetworkVariable<int>(-1);
        public bool Destroyed { get; protected set; }
        public bool IsCurrentlyBeingPlaced => state != ObstacleState.PLACED_BY_PLAYER;
        public override void OnNetworkSpawn() { }
        void SetState(ObstacleState value) => state = value;
    }

    public class ObstacleDelete : Obstacle
    {
        public SphereCollider triggerSphere;
    }

    public class ObstacleManager : NetworkBehaviour
    {
        public static ObstacleManager instance;
        public ObstacleDescription[] allowedObstacleDescriptions = Array.Empty<ObstacleDescription>();
        public ObstacleDescription[] hiddenObstacleDescriptions = Array.Empty<ObstacleDescription>();
        void Awake() { instance = this; }
        /// <summary>Draws <paramref name="count"/> distinct offers from the allowed catalog.</summary>
        public ObstacleDescription[] GetRandomObstaclesDescriptions(int count)
        {
            var pool = allowedObstacleDescriptions.Where(d => d).ToList();
            var picked = new List<ObstacleDescription>();
            while (picked.Count < count && pool.Count > 0) { int i = UnityEngine.Random.Range(0, pool.Count); picked.Add(pool[i]); pool.RemoveAt(i); }
            return picked.ToArray();
        }
        public static int GetIndexFromDescription(ObstacleDescription description, bool hidden)
        {
            if (!instance || !description) return -1;
            var list = hidden ? instance.hiddenObstacleDescriptions : instance.allowedObstacleDescriptions;
            return Array.IndexOf(list, description);
        }
    }

    public static class ObstacleAffixManager
    {
        public static readonly ObstacleAffixes.ObstacleAffixDescription None = ScriptableObject.CreateInstance<ObstacleAffixes.ObstacleAffixDescription>();
    }
}

namespace Obstacles.ObstacleAffixes
{
    public class ObstacleAffixDescription : ScriptableObject { }
}

namespace Obstacles.ObstacleGenerationContexts
{
    public class ObstacleDescriptionGenerationContext : ScriptableObject { }
}
