using System;
using UniversalDisplayLib;
using Vintagestory.Host;

namespace UniversalDisplayLib.Tests
{
    /// <summary>The stand-in game with this mod and the test assets, as the game would load them.</summary>
    public static class TestGame
    {
        public static GameHost Start(Action<GameHost> before = null)
        {
            var game = new GameHost();
            game.AddMod(AppContext.BaseDirectory, typeof(UniversalDisplayLibMod).Assembly);
            before?.Invoke(game);
            return game.Start();
        }
    }
}
