// Stand-in for the game's players and cars (game assembly, namespace Player, and the global SphereCarController):
// networked player data and a car body; no driving is simulated.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Player
{
    public class PlayerData : NetworkBehaviour
    {
        public NetworkVariable<int> playerIndex = new NetworkVariable<int>();
        public NetworkVariable<bool> selectedObstacle = new NetworkVariable<bool>();
        public NetworkVariable<int> selectedObstacleIndex = new NetworkVariable<int>(-1);
        public NetworkVariable<bool> placedObstacle = new NetworkVariable<bool>();
        public SphereCarController controller;
    }

    public class PlayerManager : NetworkBehaviour
    {
        public static PlayerManager instance;
        public List<PlayerData> players = new List<PlayerData>();
        void Awake() { instance = this; }
    }
}

public class SphereCarController : NetworkBehaviour
{
    public Player.PlayerData player;
    public Rigidbody sphereRigidbody;
    public SphereCollider sphereCollider;
}
