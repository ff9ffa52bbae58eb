// Stand-in for the game's Vintagestory.API.Config.RuntimeEnv: only what the mod calls.
using System;

namespace Vintagestory.API.Config
{
    public static partial class RuntimeEnv
    {
        // The host sets this to its main (game loop) thread when it starts.
        public static int MainThreadId = Environment.CurrentManagedThreadId;
    }
}
