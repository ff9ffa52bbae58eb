using System;
using Vintagestory.Host;
using Xunit;

// The mod keeps server rules, settings, caches and Harmony patches in process-wide statics, so hosts run one at a time.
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
