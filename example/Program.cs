/*
 * Boots a default host, plays one match, then calls EngineLoop.Run(10).
 */
using UnityEngine;

namespace Example;

static class Program
{
    static void Main()
    {
        var host = GameHost.Boot();
        host.PlayMatch();
        EngineLoop.Run(10);
    }
}
