// Stand-in for the Lumos mod's mod system: one illuminator over the server world.
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Lumos.Core
{
    public partial class LumosModSystem : ModSystem
    {
        public LumosChunkIlluminator Illuminator;

        public override void StartServerSide(ICoreServerAPI api) => Illuminator = new LumosChunkIlluminator(api.World.BlockAccessor);
    }
}
