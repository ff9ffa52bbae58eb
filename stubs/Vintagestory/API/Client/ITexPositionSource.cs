// Stand-in for the game's Vintagestory.API.Client.ITexPositionSource: only what the mod calls.
namespace Vintagestory.API.Client
{
    public partial interface ITexPositionSource
    {
        TextureAtlasPosition this[string textureCode] { get; }
    }
}
