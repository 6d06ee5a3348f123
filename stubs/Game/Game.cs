// Stand-in for the game's match flow (game assembly, namespace Game): GameManager with its networked state, the
// draft offers and the round steps that the host program walks through. No racing is simulated.
using System;
using System.Linq;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using Unity.Netcode;
using UnityEngine;

namespace Game
{
    public class GameManager : NetworkBehaviour
    {
        /// <summary>One member per state. Spellings found in the plugins, mended to these by meaning:
        /// Lobby (Lobby); Menu (Menu);
        /// SelectObstacle (SelectObstacle, Changing, HOLESELECTION, Roulette);
        /// PlaceObstacles (PlaceObstacles, ObstaclesPositioning, ObstaclePlacement, Placing, EditMode, Editor_PlacingObstacle, and Race where it means placement);
        /// Starting, the countdown before the race (Starting, STARTING, CountdownFadeOut, PREGAME_COUNTDOWN, Load);
        /// Racing (Racing, RACING, Race, RaceBegin, Playing, ROUND);
        /// RoundOver (RoundOver, EndOfRound, FINISH_ROUND_COUNTDOWN, CancelGame);
        /// MatchOver (MatchOver, MATCH_RESULTS, WIN_MENU).</summary>
        public enum GameState { Menu, Lobby, SelectObstacle, PlaceObstacles, Starting, Racing, RoundOver, MatchOver }
        public static GameManager instance;
        public GameManagerNetworkVariables networkVariables;
        public int obstaclesToSelectCount = 4;
        (int, ObstacleDescription)[] _obstaclesToSelect = Array.Empty<(int, ObstacleDescription)>();
        (int, ObstacleAffixDescription)[] _obstacleAffixDescriptions = Array.Empty<(int, ObstacleAffixDescription)>();

        void Awake()
        {
            instance = this;
            if (!networkVariables) networkVariables = gameObject.AddComponent<GameManagerNetworkVariables>();
        }
        GameState State { set => networkVariables.state.Value = value; }

        /// <summary>From the lobby: the first draft of the match.</summary>
        public void StartGame() { State = GameState.SelectObstacle; GenerateObstaclesToSelect(); }

        /// <summary>Rolls the draft offers and publishes their catalog indices.</summary>
        public void GenerateObstaclesToSelect()
        {
            var offers = ObstacleManager.instance.GetRandomObstaclesDescriptions(obstaclesToSelectCount);
            _obstaclesToSelect = offers.Select(d => (ObstacleManager.GetIndexFromDescription(d, false), d)).ToArray();
            _obstacleAffixDescriptions = offers.Select(d => (0, ObstacleAffixManager.None)).ToArray();
            networkVariables.obstaclesToSelectIndices.Clear(); networkVariables.obstaclesModifiersIndices.Clear();
            foreach (var (index, _) in _obstaclesToSelect) { networkVariables.obstaclesToSelectIndices.Add(index); networkVariables.obstaclesModifiersIndices.Add(0); }
        }

        /// <summary>Placement ends once every player placed; the countdown follows.</summary>
        public void CheckIfPlayersPlacedObstacles()
        {
            if (PlayerManager.instance.players.All(p => !p || p.placedObstacle.Value)) State = GameState.Starting;
        }
        public void EndRoundClientRpc() => State = GameState.RoundOver;
        public void CleanUpGame() { State = GameState.Lobby; _obstaclesToSelect = Array.Empty<(int, ObstacleDescription)>(); }
    }

    public class GameManagerNetworkVariables : NetworkBehaviour
    {
        public NetworkVariable<GameManager.GameState> state = new NetworkVariable<GameManager.GameState>(GameManager.GameState.Lobby);
        public NetworkList<int> obstaclesToSelectIndices = new NetworkList<int>();
        public NetworkList<int> obstaclesModifiersIndices = new NetworkList<int>();
    }
}
