/*
 * Sets up and runs a two-player match around the plugins found in CyvoLio.*.dll files next to the
 * executable. Boot points BepInEx's config path at a scratch folder and adds each plugin in
 * dependency order. CreateGame then builds the network, obstacle, player, game and camera
 * managers, using hand-built obstacle prefabs and a short track. Stages are separated by calls to
 * EngineLoop.Run with a frame count. PlayMatch drives the GameManager through its states by
 * writing the networked state directly and calling its methods, and uses Place for the placement
 * phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.Mono;
using Game;
using Obstacles;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;

namespace Example;

/// <summary>Plays the host's part: BepInEx's plugin loading, Unity's frames and the game's managers and match.</summary>
public sealed class GameHost
{
    /// <summary>
    /// Id of the description that Pickup builds, which sits at index 0 of
    /// allowedObstacleDescriptions.
    /// </summary>
    public const string PickupId = "bed8133d-50d9-43f9-a313-d5331e2727a6";
    public List<BaseUnityPlugin> Plugins { get; } = new();
    public NetworkManager Network { get; private set; }
    public GameManager Game { get; private set; }
    public ObstacleManager Obstacles { get; private set; }
    public PlayerManager PlayerManager { get; private set; }
    /// <summary>
    /// Reads PlayerManager's own list, so it throws until CreateGame has created the PlayerManager.
    /// </summary>
    public List<PlayerData> Players => PlayerManager.players;
    public List<World.LevelTileObject> Tiles { get; } = new();
    public Game.Levels.LevelManager Level { get; private set; }

    /// <summary>Loads the plugins, sets up the game's managers and starts as host with two players.</summary>
    public static GameHost Boot(string root = null, Action<GameHost> loaded = null)
    {
        // Without a root, each process gets its own temp folder named by its process id, so
        // parallel runs don't share config files. ConfigPath must be set before LoadPlugins,
        // because BepInEx plugins create their .cfg files under it.
        root ??= Path.Combine(Path.GetTempPath(), "cyvolio-host-" + Environment.ProcessId);
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        var host = new GameHost();
        host.LoadPlugins();
        EngineLoop.Run(3);
        // The callback runs after the plugins are added but before any game manager exists.
        loaded?.Invoke(host);
        host.CreateGame();
        EngineLoop.Run(3);
        return host;
    }

    static IEnumerable<Type> PluginTypes()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "CyvoLio.*.dll"))
        {
            Type[] types;
            // If some types in an assembly fail to load, the types that did load are still used;
            // the failed entries come back null and are dropped.
            try { types = Assembly.LoadFrom(file).GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // Only concrete BaseUnityPlugin subclasses that carry BepInPlugin count; every other
            // type is ignored.
            foreach (var type in types)
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null) yield return type;
        }
    }

    void LoadPlugins()
    {
        // Keyed by GUID, so two plugin types with the same GUID make ToDictionary throw and stop
        // Boot.
        var pending = PluginTypes().ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
        // Holds every GUID that Load has visited, including skipped ones; this is what ends
        // dependency cycles.
        var loaded = new HashSet<string>();
        void Load(string guid)
        {
            // A GUID that was already visited, or that has no plugin type, returns at once; a
            // dependent of such an absent GUID then fails the dependency check below.
            if (loaded.Contains(guid) || !pending.TryGetValue(guid, out var type)) return;
            loaded.Add(guid);
            // Dependencies load first, so they are in Plugins when the check runs. Example cycle,
            // where A depends on B and B on A: Load(A) marks A, Load(B) marks B and returns at A;
            // B finds A missing from Plugins and is skipped, then A finds B missing and is skipped
            // too.
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>()) Load(dependency.DependencyGUID);
            if (type.GetCustomAttributes<BepInDependency>().Any(d => !Plugins.Any(p => p.Info.Metadata.GUID == d.DependencyGUID))) { Console.WriteLine("[Host] Skipping " + guid + ": missing dependency"); return; }
            // Checked against visited GUIDs, so it only sees plugins that were visited before this
            // one.
            if (type.GetCustomAttributes<BepInIncompatibility>().Any(i => loaded.Contains(i.IncompatibilityGUID))) { Console.WriteLine("[Host] Skipping " + guid + ": incompatible plugin loaded"); return; }
            var go = new GameObject(guid);
            Plugins.Add((BaseUnityPlugin)go.AddComponent(type));
        }
        // Ordinal order keeps the load order the same on every run, apart from dependencies pulled
        // ahead of their dependents.
        foreach (var guid in pending.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid);
    }

    /// <summary>
    /// Builds a prefab and its description and links them both ways. The component must derive from
    /// Obstacle or the cast throws. Names are localized strings in the "Obstacles" table, keyed by
    /// the name and by the name plus " description".
    /// </summary>
    static ObstacleDescription Native(string id, string name, ObstacleType type, Type component)
    {
        var prefab = EngineLoop.Prefab(name);
        prefab.AddComponent<NetworkObject>();
        var obstacle = (Obstacle)prefab.AddComponent(component);
        obstacle.positionEase = prefab.AddComponent<Effects.MotionEasing.EasedPosition>(); obstacle.rotationEase = prefab.AddComponent<Effects.MotionEasing.EasedRotation>();
        var d = ScriptableObject.CreateInstance<ObstacleDescription>();
        d.name = name; d.id = id; d.type = type; d.prefab = obstacle; obstacle.description = d;
        d.displayName = new LocalizedString("Obstacles", name); d.description = new LocalizedString("Obstacles", name + " description");
        d.thumbnail = new Texture2D(8, 8);
        return d;
    }

    /// <summary>The native hazards that cards reuse without offering them in the draft: mine, axe, black hole, laser.</summary>
    static ObstacleDescription[] Hazards()
    {
        var mine = Native("c68ee67e-4213-4716-8133-1d69dbb29eb1", "Mine", ObstacleType.Trap, typeof(Obstacle));
        var axe = Native("436e87b9-43e4-4b8b-8592-29f321c255c0", "Axe", ObstacleType.Trap, typeof(Obstacle));
        foreach (var (d, radius) in new[] { (mine, 1.5f), (axe, 3f) })
        {
            // Mine and axe each get a KillZone child with a trigger sphere; the radius comes from
            // the pair: 1.5 for the mine, 3 for the axe.
            var zone = Part(d, "KillZone"); zone.AddComponent<KillZone>();
            var collider = zone.AddComponent<SphereCollider>(); collider.radius = radius; collider.isTrigger = true;
        }
        var hole = Native("f838685b-9dcb-42e8-a85a-beabccf2150d", "Black Hole", ObstacleType.Trap, typeof(Obstacle));
        hole.prefab.gameObject.AddComponent<World.GravityShapeSimpleSphere>().useObjectScale = false;
        // The laser's component is a KillRay, and it aims through a child transform at the
        // prefab's origin.
        var laser = Native("e53e8d37-aa1b-4f07-826a-7db625af26b3", "Laser", ObstacleType.Trap, typeof(KillRay));
        ((KillRay)laser.prefab).aimTransform = Part(laser, "Aim").transform;
        return new[] { mine, axe, hole, laser };
    }
    /// <summary>The native pickup: a small trigger sphere that the cars touch.</summary>
    static ObstacleDescription Pickup()
    {
        var d = Native(PickupId, "Pickup", ObstacleType.Trap, typeof(Obstacle));
        // Unlike the mine and axe, the pickup's trigger sphere sits on the prefab root itself.
        var collider = d.prefab.gameObject.AddComponent<SphereCollider>(); collider.radius = .5f; collider.isTrigger = true;
        return d;
    }
    /// <summary>
    /// worldPositionStays false keeps the child's local position, rotation and scale at their
    /// defaults, so it sits at the prefab's origin.
    /// </summary>
    static GameObject Part(ObstacleDescription d, string name) { var go = new GameObject(name); go.transform.SetParent(d.prefab.transform, false); return go; }
    /// <summary>The native checkpoint gate: a trigger box across its 4-metre opening and a blue-checkered banner in it.</summary>
    static ObstacleDescription Checkpoint()
    {
        var d = Native("7ce86b77-d41b-4ddb-b48d-db4e4bec6051", "Checkpoint", ObstacleType.Block, typeof(ObstacleCheckpoint));
        var gate = Part(d, "CheckPoint"); ((ObstacleCheckpoint)d.prefab).checkPoint = gate.AddComponent<Game.Levels.CheckPoint>();
        // Centred 2 m up and 4.2 m tall, the box spans heights 0 to 4.2. Its 4.6 m width leaves
        // 0.3 m on each side of the 4 m opening.
        var trigger = gate.AddComponent<BoxCollider>(); trigger.isTrigger = true; trigger.center = new Vector3(0, 2, 0); trigger.size = new Vector3(4.6f, 4.2f, .6f);
        // Unity fills SetPixels rows bottom-up, so blue lands bottom-left and top-right, forming a
        // checker.
        var checker = new Texture2D(2, 2) { name = "Checkpoint checker" }; checker.SetPixels(new[] { Color.blue, Color.white, Color.white, Color.blue }); checker.Apply();
        var banner = new GameObject("Banner"); banner.transform.SetParent(gate.transform, false); banner.transform.localPosition = new Vector3(0, 2, 0);
        banner.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = checker };
        return d;
    }

    void CreateGame()
    {
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var obstacles = new GameObject("ObstacleManager");
        // Unity holds back Awake and OnEnable on an inactive GameObject, so the manager only
        // starts once the description arrays below are filled and it is activated.
        obstacles.SetActive(false);
        Obstacles = obstacles.AddComponent<ObstacleManager>();
        // Order matters: Delete must stay at index 1 and Ice at 4, because lines below cast those
        // prefabs, and the draft's obstacle indices point into this array.
        Obstacles.allowedObstacleDescriptions = new[]
        {
            Pickup(),
            Native("5b8a53a6-3c1d-4a4e-9d55-9f2f6f3d0a11", "Delete", ObstacleType.Delete, typeof(ObstacleDelete)),
            Native("0c7e1f2a-7d33-4f0e-8a3b-1e2d3c4b5a69", "Turret", ObstacleType.Turret, typeof(Obstacle)),
            Native("9a1b2c3d-4e5f-4061-8273-a4b5c6d7e8f9", "Block", ObstacleType.Block, typeof(Obstacle)),
            Native("3e4f5a6b-7c8d-4e9f-a0b1-c2d3e4f5a6b7", "Ice", ObstacleType.Modifier, typeof(ObstacleSurfaceSwap)),
            Native("6f7a8b9c-0d1e-4f2a-b3c4-d5e6f7a8b9c0", "Coin", ObstacleType.CoinPickup, typeof(Obstacle)),
        };
        // The four hazards come first, then the checkpoint at index 4.
        Obstacles.hiddenObstacleDescriptions = Hazards().Append(Checkpoint()).ToArray();
        // The delete tool gets a trigger sphere on its root, with the default radius.
        var deleteTool = (ObstacleDelete)Obstacles.allowedObstacleDescriptions[1].prefab; deleteTool.triggerSphere = deleteTool.gameObject.AddComponent<SphereCollider>(); deleteTool.triggerSphere.isTrigger = true;
        obstacles.SetActive(true);
        // PlayerManager must exist before AddPlayer, which adds to its list.
        PlayerManager = new GameObject("PlayerManager").AddComponent<PlayerManager>();
        Game = new GameObject("GameManager").AddComponent<GameManager>();
        // Hosting starts before the players are added, because Netcode only spawns network objects
        // while it is listening.
        Network.StartHost();
        // Both players are owned by the server's own client id, so one machine holds both.
        for (int i = 0; i < 2; i++) AddPlayer(i, NetworkManager.ServerClientId);
        // Camera 1 follows player index 0 and camera 2 follows index 1.
        var cameras = new GameObject("CameraManager").AddComponent<CameraUtils.CameraManager>();
        (cameras.playerCamera1, cameras.playerCamera2) = (View(0), View(1));
        CreateTrack();
    }

    /// <summary>A player's camera, behind and above its car's start, looking down the course.</summary>
    static Camera View(int index)
    {
        var camera = new GameObject("Player camera " + (index + 1)).AddComponent<Camera>();
        // x = index * 4 matches the car's start in AddPlayer. With the default rotation the camera
        // faces +z, toward the tiles.
        camera.transform.position = new Vector3(index * 4, 3, -8);
        return camera;
    }

    /// <summary>The level's surfaces and tiles: a short straight of six touching tiles far from the cars (two tarmac, then grass; the
    /// Ice card turns what it covers to ice), and the start area from behind the cars up to the straight.</summary>
    void CreateTrack()
    {
        Level = new GameObject("Level").AddComponent<Game.Levels.LevelManager>();
        Level.levelDefinition = Level.gameObject.AddComponent<Game.Levels.LevelDefinition>();
        var surfaces = new[] { "Tarmac", "Ice", "Sand", "Grass" }.Select(n => { var s = ScriptableObject.CreateInstance<World.Surface>(); s.name = n; return s; }).ToArray();
        var manager = new GameObject("SurfaceManager").AddComponent<World.SurfaceManager>();
        // The surface list is a private field set by reflection: if that field is renamed,
        // GetField returns null and this line throws. The Ice card swaps to surfaces[1].
        typeof(World.SurfaceManager).GetField("surfaces", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, surfaces);
        ((ObstacleSurfaceSwap)Obstacles.allowedObstacleDescriptions[4].prefab).surfaceToSwapTo = surfaces[1];
        for (int i = 0; i < 6; i++)
        {
            // Tiles are 4 m long and 4 m apart, centred at z 100, 104 and on up to 120, so they
            // touch: tile 0 spans 98 to 102, tile 5 spans 118 to 122.
            var tile = Tile("Tile " + i, new Vector3(0, 0, 100 + 4 * i), new Vector3(4, 1, 4));
            // Index 0 is Tarmac and 3 is Grass, so tiles 0 and 1 are tarmac and tiles 2 to 5 are
            // grass.
            tile.gameObject.AddComponent<World.SurfaceInfo>().surface = surfaces[i < 2 ? 0 : 3];
            Tiles.Add(tile);
        }
        // A centre of 39 and a length of 118 span z -20 to 98, ending at tile 0's near edge. The
        // 60 m width covers x -30 to 30. This tile is not added to Tiles.
        Tile("Start area", new Vector3(0, 0, 39), new Vector3(60, 1, 118));
    }

    /// <summary>A tile of the level: its scale is its extent, and its ground is a collider whose top (y -0.5) the cars stand on.</summary>
    World.LevelTileObject Tile(string name, Vector3 position, Vector3 scale)
    {
        var tile = new GameObject(name).AddComponent<World.LevelTileObject>();
        // The id is the tile count before this tile is added, so ids follow creation order; from
        // an empty list, the straight gets 0 to 5 and the start area gets 6.
        tile.id = Level.levelDefinition.tiles.Count; tile.transform.position = position; tile.transform.localScale = scale;
        // A unit box moved 1 down in local space spans y -1.5 to -0.5. At scale y 1 and position y
        // 0 its top is -0.5, where a car at y 0 with Unity's default 0.5 sphere radius rests.
        tile.gameObject.AddComponent<BoxCollider>().center = new Vector3(0, -1, 0);
        Level.levelDefinition.tiles.Add(tile);
        return tile;
    }

    /// <summary>A player owned by the given client, with its car.</summary>
    public PlayerData AddPlayer(int index, ulong owner)
    {
        var go = new GameObject("Player " + index);
        go.AddComponent<NetworkObject>();
        var player = go.AddComponent<PlayerData>();
        player.playerIndex.Value = index;
        player.LocalIndex = index;
        var car = new GameObject("Car " + index, typeof(NetworkObject));
        // Cars stand 4 m apart along x, in line with the cameras from View.
        car.transform.position = new Vector3(index * 4, 0, 0);
        var controller = car.AddComponent<SphereCarController>();
        controller.sphereRigidbody = car.AddComponent<Rigidbody>();
        controller.sphereCollider = car.AddComponent<SphereCollider>();
        controller.player = player; player.controller = controller;
        controller.effects = car.AddComponent<Effects.CarEffects>(); controller.effects.car = controller;
        var body = car.AddComponent<PlayerNetworking>(); body.playerInfos = player; body.carController = controller;
        // The player joins the list before its network object spawns. The player spawns before its
        // car, and both are owned by owner.
        Players.Add(player);
        go.GetComponent<NetworkObject>().SpawnWithOwnership(owner);
        car.GetComponent<NetworkObject>().SpawnWithOwnership(owner);
        return player;
    }

    /// <summary>
    /// Writes the networked state directly, bypassing the GameManager's own transitions, then runs
    /// the given number of frames (5 by default).
    /// </summary>
    public void State(GameManager.GameState state, int frames = 5)
    {
        Game.networkVariables.state.Value = state;
        EngineLoop.Run(frames);
    }

    /// <summary>One short match: start, draft, placement, countdown, race and round end, back to the lobby.</summary>
    public void PlayMatch()
    {
        State(GameManager.GameState.Lobby);
        Game.StartGame();
        EngineLoop.Run(5);
        Console.WriteLine("[Host] State " + Game.networkVariables.state.Value);
        // If StartGame did not reach SelectObstacle, the match ends here after logging the state.
        if (Game.networkVariables.state.Value != GameManager.GameState.SelectObstacle) return;
        foreach (var p in Players)
        {
            // Each player takes slot index modulo the number of cards offered. With two players
            // and three cards, player 0 takes slot 0 and player 1 slot 1; with one card, both take
            // slot 0. With no cards offered, the modulo throws.
            p.selectedObstacleIndex.Value = p.playerIndex.Value % Game.networkVariables.obstaclesToSelectIndices.Count;
            p.selectedObstacle.Value = true;
        }
        State(GameManager.GameState.PlaceObstacles);
        foreach (var p in Players) Place(p);
        // Asks the GameManager to check placements only after every player has placed.
        Game.CheckIfPlayersPlacedObstacles();
        EngineLoop.Run(5);
        Console.WriteLine("[Host] State " + Game.networkVariables.state.Value);
        // The race runs for 60 frames, then the round end is called directly on the host.
        State(GameManager.GameState.Racing, 60);
        Game.EndRoundClientRpc();
        EngineLoop.Run(5);
        State(GameManager.GameState.MatchOver);
        Game.CleanUpGame();
        EngineLoop.Run(5);
        Console.WriteLine("[Host] Match over");
    }

    /// <summary>Places the player's selected card where the player puts it (by default in front of its car), as the placement phase does.</summary>
    public Obstacle Place(PlayerData player, Vector3? at = null)
    {
        // Two lookups: the slot picks an entry of the draft's obstacle indices, and that entry
        // picks the allowed description; the modifier uses the same slot. Example: slot 1 with
        // indices [5, 0, 3] spawns allowedObstacleDescriptions[0], the Pickup.
        var slot = player.selectedObstacleIndex.Value;
        var index = Game.networkVariables.obstaclesToSelectIndices[slot];
        var description = Obstacles.allowedObstacleDescriptions[index];
        // Without a position, the card goes 10 m ahead (+z) of the car, for example (4, 0, 10) for
        // player 1 at its start, with no rotation and unit scale.
        var obstacle = description.Spawn(player, at ?? player.controller.transform.position + Vector3.forward * 10, Quaternion.identity, Vector3.one, true, Game.networkVariables.obstaclesModifiersIndices[slot]);
        player.PlaceObstacle(obstacle, true, false);
        EngineLoop.Run(2);
        return obstacle;
    }
}
