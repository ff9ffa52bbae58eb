// Stand-in for the game's Vintagestory.API.Client.ITesselatorManager: only what the mod calls.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial interface ITesselatorManager
    {
        Shape GetCachedShape(AssetLocation location);
        MeshData GetDefaultBlockMesh(Block block);
    }
}
