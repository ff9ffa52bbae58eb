// Stand-in for the game's Vintagestory.API.Config.GlobalConstants: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Config
{
    public static partial class GlobalConstants
    {
        public const string DefaultDomain = "game";

        // Stack attributes left out when two stacks are compared; mods may add their own.
        public static string[] IgnoredStackAttributes = { "temperature" };

        public static SoundAttributes DefaultBuildSound = new SoundAttributes { Location = new AssetLocation("sounds/block/build") };
    }
}
