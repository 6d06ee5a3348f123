// Stand-in for the game's match flow (game assembly, namespaces Game and Game.Scores): GameManager with its networked
// state, the draft offers, the round steps that the host program walks through and the score table. No racing is
// simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Scores;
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
        /// SelectObstacle (SelectObstacle, Changing, Roulette);
        /// PlaceObstacles (PlaceObstacles, ObstaclesPositioning, ObstaclePlacement, Placing, EditMode, Editor_PlacingObstacle, and Race where it means placement);
        /// Starting, the countdown before the race (Starting, STARTING, CountdownFadeOut, PREGAME_COUNTDOWN, Load);
        /// Racing (Racing, RACING, Race, RaceBegin, Playing, ROUND);
        /// RoundOver, between races (RoundOver, EndOfRound, FINISH_ROUND_COUNTDOWN, CancelGame, HOLESELECTION: the notices it shows are raised at EndOfRound);
        /// MatchOver (MatchOver, MATCH_RESULTS, WIN_MENU).</summary>
        public enum GameState { Menu, Lobby, SelectObstacle, PlaceObstacles, Starting, Racing, RoundOver, MatchOver }
        public static GameManager instance;
        public GameManagerNetworkVariables networkVariables;
        public LayerMask floorLayer = 1;
        public Menus.InGameMenu inGameMenu;
        (int, ObstacleDescription)[] _obstaclesToSelect = Array.Empty<(int, ObstacleDescription)>();
        (int, ObstacleAffixDescription)[] _obstacleAffixDescriptions = Array.Empty<(int, ObstacleAffixDescription)>();
        bool _hasResetPlayers;

        /// <summary>The players of the match.</summary>
        public static IEnumerable<PlayerData> Players => PlayerManager.instance ? PlayerManager.instance.players : Enumerable.Empty<PlayerData>();

        void Awake()
        {
            instance = this;
            if (!networkVariables) networkVariables = gameObject.AddComponent<GameManagerNetworkVariables>();
        }
        GameState State { set => networkVariables.state.Value = value; }

        /// <summary>From the lobby: the first draft of the match.</summary>
        public void StartGame()
        {
            networkVariables.roundIndex.Value = 0;
            networkVariables.playerLifeCount.Value = networkVariables.customGameRules.Value.lifeCount;
            networkVariables.scores.Value = new GameScores(Array.Empty<PlayerScore>());
            ResetPlayers();
            State = GameState.SelectObstacle;
            GenerateObstaclesToSelect();
        }

        /// <summary>Rolls the draft offers and publishes their catalog indices.</summary>
        public void GenerateObstaclesToSelect()
        {
            var offers = ObstacleManager.instance.GetRandomObstaclesDescriptions(networkVariables.GetObstacleToGenerateCount());
            _obstaclesToSelect = offers.Select(d => (ObstacleManager.GetIndexFromDescription(d, false), d)).ToArray();
            _obstacleAffixDescriptions = offers.Select(d => (0, ObstacleAffixManager.None)).ToArray();
            networkVariables.obstaclesToSelectIndices.Clear(); networkVariables.obstaclesModifiersIndices.Clear();
            foreach (var (index, _) in _obstaclesToSelect) { networkVariables.obstaclesToSelectIndices.Add(index); networkVariables.obstaclesModifiersIndices.Add(0); }
        }

        /// <summary>Placement ends once every player placed; the players are reset, the placed obstacles respawn and
        /// the countdown follows.</summary>
        public void CheckIfPlayersPlacedObstacles()
        {
            if (!Players.All(p => !p || p.placedObstacle.Value)) return;
            ResetPlayers();
            foreach (var obstacle in FindObjectsOfType<Obstacle>(true).Where(o => o.state == Obstacle.ObstacleState.PLACED_BY_PLAYER)) obstacle.Respawn();
            State = GameState.Starting;
        }

        /// <summary>Back to the start for a new race: alive, lives refilled, nothing selected or placed.</summary>
        public void ResetPlayers()
        {
            foreach (var p in Players.Where(p => p))
            {
                p.isDead.Value = false; p.finishedRace.Value = false;
                p.selectedObstacle.Value = false; p.placedObstacle.Value = false;
                p.lifeCount.Value = networkVariables.playerLifeCount.Value;
                p.killedBy.Clear();
            }
            _hasResetPlayers = true;
        }

        /// <summary>The round is over: scores are counted and the next round begins.</summary>
        public void EndRoundClientRpc()
        {
            UpdateAllScores();
            State = GameState.RoundOver;
            networkVariables.roundIndex.Value++;
            _hasResetPlayers = false;
        }

        /// <summary>The player's row in the score table (a new row if it has none yet).</summary>
        public PlayerScore GetPlayerScore(PlayerData player)
        {
            var row = networkVariables.scores.Value?.values.FirstOrDefault(s => s.playerId == player.OwnerClientId && s.localPlayerIndex == player.LocalIndex);
            return row ?? new PlayerScore { playerId = player.OwnerClientId, localPlayerIndex = player.LocalIndex };
        }

        /// <summary>Adds the round's chunks to every player's row: one point for finishing, plus the kill chunks.</summary>
        public void UpdateAllScores()
        {
            var rows = new List<PlayerScore>(networkVariables.scores.Value?.values ?? Array.Empty<PlayerScore>());
            int round = networkVariables.roundIndex.Value;
            foreach (var player in Players.Where(p => p))
            {
                var score = rows.FirstOrDefault(s => s.playerId == player.OwnerClientId && s.localPlayerIndex == player.LocalIndex) ?? GetPlayerScore(player);
                if (player.finishedRace.Value) score.AddChunk(new ScoreChunk { roundIndex = round, type = ScoreChunkType.Finish, rank = player.rank.Value, score = 1, scoreDisplay = 1 });
                foreach (var chunk in ScoreChunk.GetKillScoreChunks(player, round)) score.AddChunk(chunk);
                score.UpdateTotal();
                if (!rows.Contains(score)) rows.Add(score);
            }
            networkVariables.scores.Value = new GameScores(rows.ToArray());
        }

        public void CleanUpGame()
        {
            State = GameState.Lobby;
            _obstaclesToSelect = Array.Empty<(int, ObstacleDescription)>();
            _obstacleAffixDescriptions = Array.Empty<(int, ObstacleAffixDescription)>();
            networkVariables.roundIndex.Value = 0;
        }
    }

    public class GameManagerNetworkVariables : NetworkBehaviour
    {
        /// <summary>The lobby's rules for the match.</summary>
        [Serializable]
        public struct CustomGameRules
        {
            public int obstaclesToGenerateCount, lifeCount;
            public static CustomGameRules Default => new CustomGameRules { obstaclesToGenerateCount = 4, lifeCount = 3 };
        }

        public NetworkVariable<GameManager.GameState> state = new NetworkVariable<GameManager.GameState>(GameManager.GameState.Lobby);
        public NetworkVariable<CustomGameRules> customGameRules = new NetworkVariable<CustomGameRules>(CustomGameRules.Default);
        public NetworkList<int> obstaclesToSelectIndices = new NetworkList<int>();
        public NetworkList<int> obstaclesModifiersIndices = new NetworkList<int>();
        public NetworkVariable<int> roundIndex = new NetworkVariable<int>();
        public NetworkVariable<int> playerLifeCount = new NetworkVariable<int>(3);
        public NetworkVariable<int> raysReflectionsCount = new NetworkVariable<int>();
        public NetworkVariable<bool> isInFinishMode = new NetworkVariable<bool>();
        public NetworkVariable<GameScores> scores = new NetworkVariable<GameScores>(new GameScores(Array.Empty<PlayerScore>()));
        public int GetObstacleToGenerateCount() => customGameRules.Value.obstaclesToGenerateCount;
    }
}

namespace Game.Scores
{
    /// <summary>What a chunk scores. Spellings found in the plugins, mended to these by meaning: Finish; Kill;
    /// CustomScore, points a plugin adds (CustomScore, None).</summary>
    public enum ScoreChunkType { Finish, Kill, CustomScore }

    /// <summary>One scored line of a round.</summary>
    public struct ScoreChunk
    {
        public int roundIndex, rank, score, scoreDisplay;
        public ScoreChunkType type;
        public bool scoreForceDisplay;

        /// <summary>One chunk per racer that an obstacle of the player killed this round.</summary>
        public static List<ScoreChunk> GetKillScoreChunks(PlayerData player, int roundIndex)
        {
            var chunks = new List<ScoreChunk>();
            foreach (var victim in GameManager.Players.Where(p => p && p != player))
                foreach (var id in victim.killedBy)
                {
                    var obstacle = ObstacleManager.GetObstacleByNetworkId(id);
                    if (obstacle && obstacle.playerInfosIndex.Value == player.playerIndex.Value)
                        chunks.Add(new ScoreChunk { roundIndex = roundIndex, type = ScoreChunkType.Kill, rank = player.rank.Value, score = 1, scoreDisplay = 1 });
                }
            return chunks;
        }
    }

    /// <summary>A player's row: its chunks and totals.</summary>
    public class PlayerScore
    {
        public ulong playerId;
        public int localPlayerIndex, previousTotal, total;
        public List<ScoreChunk> chunks = new List<ScoreChunk>();
        public void AddChunk(ScoreChunk chunk) => chunks.Add(chunk);
        public void UpdateTotal() { previousTotal = total; total = chunks.Sum(c => c.score); }
    }

    /// <summary>The match's score table.</summary>
    public class GameScores : Utils.Networking.NetworkingUtils.NetworkSerializableArray<PlayerScore>
    {
        public GameScores(PlayerScore[] values) : base(values) { }
    }
}
