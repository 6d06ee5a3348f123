// Stand-in for the game's players and cars (game assembly, namespace Player): networked player data, the player's
// network body, the roster and a car body; no driving is simulated.
using System.Collections.Generic;
using System.Linq;
using Obstacles;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    public class PlayerData : NetworkBehaviour
    {
        public NetworkVariable<int> playerIndex = new NetworkVariable<int>();
        public NetworkVariable<bool> selectedObstacle = new NetworkVariable<bool>();
        public NetworkVariable<int> selectedObstacleIndex = new NetworkVariable<int>(-1);
        public NetworkVariable<bool> placedObstacle = new NetworkVariable<bool>();
        public NetworkVariable<bool> isDead = new NetworkVariable<bool>();
        public NetworkVariable<bool> finishedRace = new NetworkVariable<bool>();
        public NetworkVariable<int> lifeCount = new NetworkVariable<int>(3);
        public NetworkVariable<int> rank = new NetworkVariable<int>();
        public NetworkVariable<bool> readyToPlay = new NetworkVariable<bool>();
        public NetworkVariable<bool> loadedMap = new NetworkVariable<bool>();
        public NetworkVariable<bool> isInFinishMode = new NetworkVariable<bool>();
        public NetworkVariable<ulong> currentSteamId = new NetworkVariable<ulong>();
        public NetworkVariable<long> startedRaceTimeMs = new NetworkVariable<long>();
        public NetworkVariable<long> finishedRaceTime = new NetworkVariable<long>();
        /// <summary>Per checkpoint index, the time it was passed (0 = not yet).</summary>
        public NetworkList<ulong> passedCheckPoints = new NetworkList<ulong>();
        public SphereCarController controller;
        public PlayerNetworking playerNetworking;
        public Obstacle currentObstacle;
        /// <summary>Network ids of the obstacles that killed the player this round.</summary>
        internal readonly List<ulong> killedBy = new List<ulong>();
        bool _resettingToSpawn;

        public int LocalIndex { get; set; }
        public string DisplayNameRaw { get; set; }
        /// <summary>Out of the race, the player watches one still racing.</summary>
        public bool IsSpectating => isDead.Value && GetCurrentSpectator() != this;
        public PlayerData GetCurrentSpectator() =>
            Game.GameManager.Players.FirstOrDefault(p => p && p != this && !p.isDead.Value && !p.finishedRace.Value) ?? this;

        /// <summary>Loses a life; out of lives the player is dead for the round, otherwise it goes back to its spawn
        /// (unless respawn is false). obstacle is the killer (null for none).</summary>
        public void Die(Obstacle obstacle, bool respawn = true)
        {
            if (isDead.Value || finishedRace.Value) return;
            if (obstacle) killedBy.Add(obstacle.NetworkObjectId);
            lifeCount.Value = Mathf.Max(0, lifeCount.Value - 1);
            if (lifeCount.Value == 0) isDead.Value = true;
            else if (respawn && controller && controller.sphereRigidbody)
            {
                var body = controller.sphereRigidbody;
                _resettingToSpawn = true;
                ResetToSpawnServerRpc(LocalIndex, body.position, body.rotation, controller.car ? controller.car.forward : Vector3.forward, body.velocity, body.angularVelocity);
            }
        }

        /// <summary>Puts the car back at its spawn, at rest; the arguments are the car's state when the reset was asked.</summary>
        public void ResetToSpawnServerRpc(int localIndex, Vector3 position, Quaternion rotation, Vector3 forward, Vector3 velocity, Vector3 angularVelocity)
        {
            if (controller) controller.Teleport(controller.spawnPosition, controller.spawnRotation, controller.spawnRotation * Vector3.forward, Vector3.zero, Vector3.zero);
            _resettingToSpawn = false;
        }

        /// <summary>Ends the player's placement: the obstacle goes live where it stands (inScene: it was already in the
        /// scene), or with delete it is removed instead.</summary>
        public void PlaceObstacle(Obstacle obstacle, bool inScene, bool delete)
        {
            if (obstacle) { if (delete) ObstacleManager.Delete(obstacle); else obstacle.OnPlace(inScene); }
            placedObstacle.Value = true;
            UnBindFromObstacle();
        }
        public void UnBindFromObstacle() => currentObstacle = null;
    }

    /// <summary>The player's networked body: links the data and the car.</summary>
    public class PlayerNetworking : NetworkBehaviour
    {
        public PlayerData playerInfos;
        public SphereCarController carController;
        public TMPro.TMP_Text playerNameLabel;
        public override void OnNetworkSpawn() { if (playerInfos) playerInfos.playerNetworking = this; }
        public void Die(Obstacle obstacle) { if (playerInfos) playerInfos.Die(obstacle); }
    }

    public class PlayerManager : NetworkBehaviour
    {
        public static PlayerManager instance;
        public List<PlayerData> players = new List<PlayerData>();
        void Awake() { instance = this; }
        public void RemovePlayer(ulong id, int localIndex) => players.RemoveAll(p => !p || (p.OwnerClientId == id && p.LocalIndex == localIndex));
    }

    /// <summary>A cosmetic worn on the car: its renderers and the roof accessory.</summary>
    public class CarSkin : MonoBehaviour
    {
        public List<Renderer> parts = new List<Renderer>();
        public GameObject roofAccessory;
        /// <summary>Puts the skin on the car's effects holder, on the holder's layer, beside the skin the car wears.</summary>
        public void Add(Effects.CarEffects effects, int layer)
        {
            if (!effects) return;
            transform.SetParent(effects.accessoryHolder ? effects.accessoryHolder : effects.transform, false);
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }
    }

    /// <summary>The car: a rolling sphere with a body on top. Keeps its stats, boost (dash), horn and steering input;
    /// the driving itself is not simulated beyond dashes, pushes and the ground check.</summary>
    public class SphereCarController : NetworkBehaviour
    {
        public PlayerData player;
        public Rigidbody sphereRigidbody;
        public SphereCollider sphereCollider;
        public Transform car;
        public Effects.CarEffects effects;
        public float speed = 30f, reverseSpeed = 15f, maxSpeed = 40f, rotationSpeed = 120f, dashForce = 25f, pushForce = 20f;
        public int boostPhase, maxBoostCount = 1;
        float _baseSpeed, _baseReverseSpeed, _baseMaxSpeed, _baseRotationSpeed, _steer, _verticalSteer;
        bool _wantsToBoost, _canBoost = true, _honking;
        World.Surface _surface;

        public float SphereRadius => sphereCollider ? sphereCollider.radius * sphereCollider.transform.lossyScale.x : 0.5f;
        public bool OnGround { get; private set; }
        public bool IsBoostAvailable => _canBoost && boostPhase < maxBoostCount;
        public Camera PlayerCamera => player ? CameraUtils.CameraManager.GetCamerasFromIndex(player.LocalIndex).Item1 : null;

        /// <summary>Where the car starts the race (its pose when it was created).</summary>
        internal Vector3 spawnPosition;
        internal Quaternion spawnRotation;

        void Awake()
        {
            spawnPosition = transform.position; spawnRotation = transform.rotation;
            _baseSpeed = speed; _baseReverseSpeed = reverseSpeed; _baseMaxSpeed = maxSpeed; _baseRotationSpeed = rotationSpeed;
            if (!car) car = transform;
        }
        void FixedUpdate() => Simulate(Time.fixedDeltaTime);

        /// <summary>One physics step: ground check (landing refills the boost) and a requested dash.</summary>
        void Simulate(float deltaTime)
        {
            if (!sphereRigidbody) return;
            bool wasOnGround = OnGround;
            OnGround = SweepTest(Vector3.down, .1f, out RaycastHit ground);
            if (OnGround && !wasOnGround) { boostPhase = 0; _canBoost = true; }
            var surface = OnGround && ground.collider ? ground.collider.GetComponentInParent<World.SurfaceInfo>() : null;
            if ((surface ? surface.surface : null) != _surface) { _surface = surface ? surface.surface : null; ApplyModifiers(); }
            if (_wantsToBoost) { _wantsToBoost = false; if (IsBoostAvailable) PerformDash(); }
        }

        /// <summary>Casts from the sphere's centre; true when something lies within distance beyond the sphere.</summary>
        bool SweepTest(Vector3 direction, float distance, out RaycastHit hit) =>
            Physics.Raycast(sphereRigidbody.position, direction, out hit, SphereRadius + distance, ~0, QueryTriggerInteraction.Ignore);

        /// <summary>Stats back to their base values, then the modifiers of the surface under the car.</summary>
        void ApplyModifiers()
        {
            speed = _baseSpeed; reverseSpeed = _baseReverseSpeed; maxSpeed = _baseMaxSpeed; rotationSpeed = _baseRotationSpeed;
            if (_surface == null || _surface.effects == null) return;
            speed *= _surface.effects.speedMultiplier; maxSpeed *= _surface.effects.speedMultiplier;
        }
        /// <summary>Drops every modifier: stats are the base values.</summary>
        void ClearModifiers()
        {
            _surface = null;
            speed = _baseSpeed; reverseSpeed = _baseReverseSpeed; maxSpeed = _baseMaxSpeed; rotationSpeed = _baseRotationSpeed;
        }

        public void SetBoost(bool value) => _wantsToBoost = value;
        public void AllowBoost() => _canBoost = true;
        /// <summary>Dashes at once at the given boost phase, whether or not a boost is available.</summary>
        public void ForceDash(int phase) { boostPhase = phase; PerformDash(); }
        int maxAirJumps, jumpPhase;
        public float jumpForce = 8f;
        /// <summary>A jump from the ground, or in the air while air jumps are left (jumpPhase counts the jumps since the ground).</summary>
        public void Jump()
        {
            if (OnGround) jumpPhase = 0;
            else if (jumpPhase >= maxAirJumps) return;
            else jumpPhase++;
            if (sphereRigidbody) { var v = sphereRigidbody.velocity; v.y = Mathf.Max(v.y, jumpForce); sphereRigidbody.velocity = v; }
        }
        /// <summary>A burst forward; uses one boost.</summary>
        public void PerformDash()
        {
            if (sphereRigidbody) sphereRigidbody.AddForce((car ? car.forward : transform.forward) * dashForce, ForceMode.VelocityChange);
            boostPhase++;
            _canBoost = boostPhase < maxBoostCount;
        }
        /// <summary>A dashing car shoves the car it hits away from it.</summary>
        public void ApplyPushForceToPlayer(PlayerNetworking pushing, PlayerNetworking pushed)
        {
            if (!pushing || !pushed || !pushing.carController || !pushed.carController || !pushed.carController.sphereRigidbody) return;
            Vector3 away = pushed.carController.sphereRigidbody.position - pushing.carController.sphereRigidbody.position;
            pushed.carController.sphereRigidbody.AddForce(away.normalized * pushForce, ForceMode.VelocityChange);
        }

        /// <summary>The local horn input: pressing honks, releasing stops.</summary>
        void SetHonk(InputAction.CallbackContext ctx)
        {
            if (!ctx.performed && !ctx.canceled) return;
            _honking = ctx.performed;
            if (_honking && effects) effects.Honk();
        }
        /// <summary>The horn state as the network reports it.</summary>
        public void SetHonk(bool v)
        {
            if (v && !_honking && effects) effects.Honk();
            _honking = v;
        }

        public void SetSteer(float value) => _steer = Mathf.Clamp(value, -1f, 1f);
        public void SetVerticalSteer(float value) => _verticalSteer = Mathf.Clamp(value, -1f, 1f);
        /// <summary>Mouse steering in the air: the pointer's vertical movement pitches the car.</summary>
        void HandleMouseVerticalSteerInputs(Vector2 delta) => SetVerticalSteer(delta.y);

        public void Teleport(Vector3 position, Quaternion rotation, Vector3 forward, Vector3 velocity, Vector3 angularVelocity)
        {
            transform.SetPositionAndRotation(position, rotation);
            if (car && forward.sqrMagnitude > 0) car.rotation = Quaternion.LookRotation(forward, Vector3.up);
            if (sphereRigidbody) { sphereRigidbody.position = position; sphereRigidbody.velocity = velocity; sphereRigidbody.angularVelocity = angularVelocity; }
        }
    }
}
