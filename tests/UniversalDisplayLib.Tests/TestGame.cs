using System;
using UniversalDisplayLib;
using Vintagestory.Host;
using Xunit;

// The mod keeps server rules and settings in statics that both sides of one process share, so hosts run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
