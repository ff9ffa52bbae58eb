// Stand-in for the game's SoundParams (what a client sound is loaded with): only what the mod calls.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public partial class SoundParams
    {
        public AssetLocation Location;
        public Vec3f Position;
        public bool RelativePosition, ShouldLoop, DisposeOnFinish = true;
        public float Pitch = 1f, Volume = 1f, Range = 32f, LowPassFilter = 1f;
    }
}
