// Stand-in for the game's Vintagestory.API.Common.SoundAttributes: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial struct SoundAttributes
    {
        public AssetLocation Location;

        public SoundAttributes(AssetLocation location)
        {
            Location = location;
        }
    }

    public partial class BlockSounds
    {
        public SoundAttributes Place;
    }

    public partial class HeldSounds
    {
        public SoundAttributes InvPickup;
        public SoundAttributes InvPlace;
    }
}
