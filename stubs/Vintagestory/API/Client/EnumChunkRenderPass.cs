// Stand-in for the game's Vintagestory.API.Client.EnumChunkRenderPass: only what the mod calls.
namespace Vintagestory.API.Client
{
    public enum EnumChunkRenderPass
    {
        Opaque = 0,
        OpaqueNoCull = 1,
        BlendNoCull = 2,
        Transparent = 3,
    }
}
