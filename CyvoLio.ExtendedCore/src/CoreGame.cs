/*
 * Null-tolerant reads of the game's networked state and player list.
 */
using System.Collections.Generic;
using Game;
using Player;
using Unity.Netcode;

namespace CyvoLio.ExtendedCore;

public static class CoreGame
{
    public static bool TryGetState(out GameManager.GameState state)
    {
        // Returns false with a default state when the GameManager or its networked state is not
        // available.
        state=default;var game=GameManager.instance;if(!game||!game.networkVariables||game.networkVariables.state==null)return false;
        state=game.networkVariables.state.Value;return true;
    }
    public static bool IsState(GameManager.GameState state)
    {
        return TryGetState(out var current)&&current==state;
    }
    /// <summary>
    /// Yields an empty sequence when the PlayerManager or its list is missing.
    /// </summary>
    public static IEnumerable<PlayerData> Players{get{var manager=PlayerManager.instance;if(!manager||manager.players==null)return System.Array.Empty<PlayerData>();return manager.players;}}
}
